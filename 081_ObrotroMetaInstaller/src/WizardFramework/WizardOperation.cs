namespace Obrotro.MetaInstaller.WizardFramework
{
    /// <summary>
    /// The move that the user asks of the wizard. The forward and backward moves have more than one name.
    /// </summary>
    public enum WizardOperation
    {
        Next,
        Back,
        Cancel,
        Finish,
        GoToNamedPage,
        StepForward = Next,
        MoveNext = Next,
        MoveForward = Next,
        Previous = Back
    }
}
