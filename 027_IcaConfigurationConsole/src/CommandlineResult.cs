/*
 * Three outcomes of checking the command line: success, invalid parameters or unmatched
 * parameters.
 */
namespace Obrotro.Ica.Tools
{
    public enum CommandlineResult
    {
        Successful,
        InvalidParameters,
        UnmatchedParameters,
    }
}
