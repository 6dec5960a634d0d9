/*
 * Deep-copies WPF objects by saving them to XAML in memory and parsing the result back, and builds
 * a FlowDocument from a XAML string. Each reader turns off character checking so characters not
 * allowed in XML do not stop the parse.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Xml;

namespace GUILib
{
    public static class XamlHelpers
    {
        #region FlowDocument helpers
        public static FlowDocument CopyFlowDocument(FlowDocument DocumentToCopy)
        {
                MemoryStream stream = new MemoryStream();
                XamlWriter.Save(DocumentToCopy, stream);
                // Rewind so the reader starts at the beginning of the XAML just written.
                stream.Seek(0, SeekOrigin.Begin);

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CheckCharacters = false;

                XmlReader read = XmlReader.Create(stream, settings);
                // The 'as' cast returns null if the saved root does not load as a FlowDocument.
                return XamlReader.Load(read) as FlowDocument;
        }

        public static object CopyObject(object ObjectToCopy)
        {
                MemoryStream stream = new MemoryStream();
                XamlWriter.Save(ObjectToCopy, stream);
                stream.Seek(0, SeekOrigin.Begin);

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.CheckCharacters = false;

                XmlReader read = XmlReader.Create(stream, settings);
                return XamlReader.Load(read);
        }

        public static FlowDocument FlowDocumentFromString(string DocumentXaml)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CheckCharacters = false;

            XmlReader read = XmlReader.Create(new StringReader(DocumentXaml), settings);
            // Direct cast: XAML whose root is not a FlowDocument throws InvalidCastException.
            return (FlowDocument)XamlReader.Load(read);
        }
        #endregion
    }
}
