namespace Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets
{
   /// <summary>
   /// Common events
   /// </summary>
   public interface IEventLog
   {
      #region Methods - Log only (no event messages)

      /// <summary>
      /// Raises the set DB connection error.
      /// </summary>
      /// <param name="message">The message.</param>
      void RaiseSetDBConnectionError(string message);

      /// <summary>
      /// Raises the start workflow host error.
      /// </summary>
      /// <param name="message">The message.</param>
      void RaiseStartWorkflowHostError(string message);

      /// <summary>
      /// Raises the start workflow error.
      /// </summary>
      /// <param name="message">The message.</param>
      void RaiseStartWorkflowError(string message);

      #endregion
   }
}
