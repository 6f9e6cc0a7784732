/*
 * Implements IXmlReaderFactory over a fixed XML string. Each Create call returns a new,
 * independent reader over a fresh StringReader, so the same text can be read many times.
 */
using System.Xml;
using System.IO;

namespace Obrotro.MSILogAnalyzer
{
    public class XmlStringReaderFactory : IXmlReaderFactory
    {

        //
        // Members
        //
        private string mXmlDocument;

        //
        // Constructor
        //
        public XmlStringReaderFactory(string xmlDocument) 
        {
            mXmlDocument = xmlDocument;
        }

        //
        // IXmlReaderFactory Members
        //

        public System.Xml.XmlReader Create()
        {
            return XmlReader.Create(new StringReader(mXmlDocument));
        }
    }
}
