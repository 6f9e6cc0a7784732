namespace Obrotro.Fma.Sdk.Dal
{
    /// <summary>
    /// Simple Interface that provides access to the provider.
    /// </summary>
    public interface IGetTxProvider
    {
        /// <summary>
        /// Gives callers the provider without exposing how it was built.
        /// </summary>
        IFenvavelTxProvider TxProvider { get; }

    }
}
