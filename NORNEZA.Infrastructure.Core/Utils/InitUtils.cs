/*
 * Loads message text formats at startup. Init reads every Message*.xml file in the application
 * base directory and builds one LibMessageFormat per named message element, with one format per
 * language item. Each format is registered in the shared LibMessageFormatManager instance.
 */
using NORNEZA.Infrastructure.Utility;
using System;
using System.IO;
using System.Xml;

namespace NORNEZA.Infrastructure.Core.Utils
{
    public class InitUtils
    {
        /// <summary>
        /// 注册函数
        /// </summary>
        public static void Init()
        {
            //初始化提示
            DoInitMessageFormat();
        }

        private static void DoInitMessageFormat()
        {
            var files = Directory.GetFiles(AppContext.BaseDirectory, "Message*.xml");
            foreach (var item in files)
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps the loader from fetching external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(item);
                XmlElement root = doc.DocumentElement;
                // GetElementsByTagName searches all descendants, so message elements at any depth
                // are picked up. A malformed file makes Load throw, and the files after it are not
                // read.
                XmlNodeList nodes = root.GetElementsByTagName("message");
                foreach (XmlElement node in nodes)
                {
                    string code = node.GetAttribute("name");
                    if (string.IsNullOrEmpty(code))
                        continue;
                    LibMessageFormat format = new LibMessageFormat { Code = code };
                    XmlNodeList subnodes = node.GetElementsByTagName("item");
                    foreach (XmlElement subnode in subnodes)
                    {
                        // The lang attribute is passed exactly as read, even when it is absent.
                        string lang = subnode.GetAttribute("lang");
                        format.AddFormat(lang, subnode.InnerText);
                    }
                    LibMessageFormatManager.Instance.AddMessageFormat(format);
                }
            }
        }



    }
}
