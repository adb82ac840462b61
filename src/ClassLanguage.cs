/*
 * Translates interface texts through an XML language list loaded from an embedded resource.
 * Load_xml parses it and switches langCode from "de" to the current culture's two-letter code when
 * that code names a child of the root's first child. tr needs Load_xml to have run first; it finds
 * a row by text id and returns that row's entry for langCode.
 */
using System.Xml;

namespace RalveLor
{
    class ClassLanguage
    {
        XmlDocument Xdoc = new XmlDocument();
        public string langCode = "de";

        public void Load_xml()
        {
            //sprachliste laden
            string xmllanguage = Resource1.language;
            Xdoc.LoadXml(xmllanguage);

            System.Globalization.CultureInfo c = System.Globalization.CultureInfo.CurrentCulture;

            XmlNodeList xl = Xdoc.DocumentElement.FirstChild.ChildNodes;
            foreach (XmlNode x in xl)
            {
                if (x.Name == c.TwoLetterISOLanguageName)
                {
                    langCode = c.TwoLetterISOLanguageName;
                }
            }
        }

        /// <summary>
        /// A trailing colon is removed before the lookup and added back afterwards, so "Port:"
        /// reads the "Port" row. A missing row or language entry gives "xxx", which becomes "xxx:"
        /// in that case.
        /// </summary>
        public string tr(object textId)
        {
            string textIdAjust = (string)textId;
            string addon = "";
            if (textIdAjust.EndsWith(":"))
            {
                textIdAjust = textIdAjust.Substring(0, textIdAjust.Length - 1);
                addon = ":";
            }
            //xpath-query ausfüheren
            // A text with an apostrophe is quoted with double quotes, so it stays one XPath literal.
            string quote = textIdAjust.Contains("'") ? "\"" : "'";
            XmlNode Row = Xdoc.SelectSingleNode("//language[txtId=" + quote + textIdAjust + quote + "]");
            string r = "xxx";
            if (Row != null)
            {
                if (Row.SelectSingleNode(langCode) != null)
                    r = Row.SelectSingleNode(langCode).InnerText;
            }
            return r + addon;
        }
    }
}
