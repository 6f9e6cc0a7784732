/*
 * Checks the exact XML that PreparationResults.WriteXml produces for a status, one step, one
 * third-party action and one log line.
 */
using System.IO;
using System.Xml;
using Obrotro.MachineCreation.ImagePreparation;
using Xunit;

namespace Obrotro.Tests.Part011
{
    public class PreparationResultsTests
    {
        [Fact]
        public void WriteXml_WritesStatusStepsThirdPartyActionsAndLog()
        {
            // CycleCount is not set here, yet the output carries 1, so a new result starts with
            // that count.
            var results = new PreparationResults { Status = PreparationStatus.PvdInventoryRequired };
            results.StepStatus["Rearm"] = "Done";
            // Step names become element names, while third-party actions, whose names may contain
            // spaces, are written as ThirdPartyAction elements with a Name attribute.
            results.ThirdPartyStatus["Anti Virus"] = "Skipped";
            results.Log.Append("line 1");

            var text = new StringWriter();
            // The declaration is omitted so the text can equal the expected fragment; the writer
            // is disposed before the text is read, so all output is flushed.
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                results.WriteXml(writer);
            }

            Assert.Equal("<PreparationResults><Status>PvdInventoryRequired</Status><CycleCount>1</CycleCount>"
                + "<StepStatus><Rearm>Done</Rearm></StepStatus>"
                + "<ThirdPartyStatus><ThirdPartyAction Name=\"Anti Virus\">Skipped</ThirdPartyAction></ThirdPartyStatus>"
                + "<Log>line 1</Log></PreparationResults>", text.ToString());
        }
    }
}
