using System;
using System.IO;
using System.Xml.Linq;

namespace ElveRel.Code.Common_Layer
{
    /// <summary>
    /// The configuration that other PIM tools share, in ApplicationData\PIM\PimConfig.xml. When it
    /// exists it takes over address, user name and password, and receives them on save.
    /// </summary>
    public class PimConfig
    {
        #region Fields

        private readonly string _filePath;

        #endregion

        #region Properties

        /// <summary>
        /// Whether the file was there when this object was made; only then is it written back.
        /// </summary>
        public bool Exists { get; private set; }
        public string Address { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        #endregion

        #region Constructors

        public PimConfig()
        {
            _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PIM", "PimConfig.xml");
            Exists = File.Exists(_filePath);
            if (Exists)
            {
                XElement root = XDocument.Load(_filePath).Root;
                Address = (string)root.Element("Address");
                Username = (string)root.Element("Username");
                Password = (string)root.Element("Password");
            }
        }

        #endregion

        #region Methods

        public void Save()
        {
            if (Exists)
            {
                new XElement("PimConfig",
                    new XElement("Address", Address ?? ""),
                    new XElement("Username", Username ?? ""),
                    new XElement("Password", Password ?? "")).Save(_filePath);
            }
        }

        #endregion
    }
}
