/*
 * Immutable pair of a resolution text and a KB article reference, read by the file report after an
 * error; the parameterless constructor leaves both null.
 */
namespace Obrotro.MSILogAnalyzer
{
    public class TroubleshootInfo
    {
        private string _resolutionText;
        private string _kbArticle;

        public string Resolution
        {
            get { return _resolutionText; }
        }

        public string KBArticle
        {
            get { return _kbArticle; }
        }

        public TroubleshootInfo()
        {

        }

        public TroubleshootInfo(string resolutionText, string kbArticle)
        {
            _resolutionText = resolutionText;
            _kbArticle = kbArticle;
        }
    }
}
