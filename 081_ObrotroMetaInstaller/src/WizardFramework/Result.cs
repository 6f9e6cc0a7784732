namespace Obrotro.MetaInstaller.WizardFramework
{
    /// <summary>
    /// A page's answer to a move: Success, OK and Next let the wizard go on; the others keep the page.
    /// </summary>
    public enum Result
    {
        Success,
        OK,
        Next,
        Back,
        Cancel,
        Wait,
        Failure,
        Failed,
        ValidationFailure
    }
}
