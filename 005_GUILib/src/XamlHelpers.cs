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
                MemoryStream M = new MemoryStream();
                XamlWriter.Save(DocumentToCopy, M);
                M.Seek(0, SeekOrigin.Begin);

                XmlReaderSettings It = new XmlReaderSettings();
                It.CheckCharacters = false;

                XmlReader read = XmlReader.Create(M, It);
                FlowDocument f = XamlReader.Load(read) as FlowDocument;
                return f;
        }

        public static object CopyObject(object ObjectToCopy)
        {
                MemoryStream M = new MemoryStream();
                XamlWriter.Save(ObjectToCopy, M);
                M.Seek(0, SeekOrigin.Begin);

                XmlReaderSettings It = new XmlReaderSettings();
                It.CheckCharacters = false;

                XmlReader read = XmlReader.Create(M, It);
                object o = XamlReader.Load(read);
                return o;
        }

        public static FlowDocument FlowDocumentFromString(string DocumentXaml)
        {
            XmlReaderSettings It = new XmlReaderSettings();
            It.CheckCharacters = false;

            XmlReader read = XmlReader.Create(new StringReader(DocumentXaml), It);
            return (FlowDocument)XamlReader.Load(read);
        }
        #endregion
    }
}
