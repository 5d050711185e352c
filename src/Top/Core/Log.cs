/*
 * Keeps one in-memory XML log document whose root element Init creates, then msg appends one
 * element per entry and rewrites the whole file at once. Each element is named after its MsgType
 * (for example an Error element) and gets a timestamp attribute. The i, e, w and d helpers only
 * choose the type, and all writes go through one shared lock.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace Top.Core
{
    public class Log
    {
        public enum MsgType
        {
            Info = 1,
            Error = 3,
            Warning = 2,
            Debug = -1,
            None = 0
        }

        /// <summary>
        /// Serializes msg calls, because each one changes the shared document and saves it to the
        /// same file.
        /// </summary>
        private static readonly object Locker = new object();

        private static XmlDocument _doc = new XmlDocument();
        private static string _fileName = "";

        public static void Init(string filename)
        {
            _fileName = filename;

            XmlElement rootElem = _doc.CreateElement("log");
            _doc.AppendChild(rootElem);
        }

        public static void msg(MsgType msgType, string text)
        {
            lock (Locker)
            {
                XmlElement newElem;
                try
                {
                    // If Init has not run yet, DocumentElement is null, so the append throws and
                    // the catch below shows a message box in place of the entry.
                    newElem = (XmlElement)_doc.DocumentElement.AppendChild(_doc.CreateElement(Convert.ToString(msgType)));
                    newElem.SetAttribute("timestamp", Convert.ToString(DateTime.Now));
                    newElem.InnerText = text;
                    _doc.Save(_fileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Ошибка записи в лог-файл: " + ex.Message);
                }
            }
        }

        public static void i(string text)
        {
            msg(MsgType.Info, text);
        }

        public static void e(string text)
        {
            msg(MsgType.Error, text);
        }

        public static void w(string text)
        {
            msg(MsgType.Warning, text);
        }

        public static void d(string text)
        {
            msg(MsgType.Debug, text);
        }
    }
}
