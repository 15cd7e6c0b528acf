using System.Drawing;
using System.Windows.Forms;
using ElveRel.Code.Core_Layer;
using ElveRel.Properties;
using Microsoft.Office.Core;

namespace ElveRel.Code.UI_Layer
{
    /// <summary>
    /// The ribbon side of the add-in: it refreshes the ribbon controls and hands out their images.
    /// </summary>
    public class PluginView
    {
        #region Fields

        protected PluginController _controller;
        protected IRibbonUI _ribbon;

        #endregion

        #region Methods

        public void OnInitialize(PluginController controller)
        {
            _controller = controller;
        }

        public void OnUninitialize()
        {
            _ribbon = null;
            _controller = null;
        }

        public void OnRibbonLoad(IRibbonUI ribbon)
        {
            _ribbon = ribbon;
        }

        public void Update()
        {
            if (_ribbon != null)
            {
                _ribbon.Invalidate();
            }
        }

        public void UpdateControl(string id)
        {
            if (_ribbon != null)
            {
                _ribbon.InvalidateControl(id);
            }
        }

        public stdole.IPictureDisp GetRibbonImage(string id)
        {
            Image image = (Image)Resources.ResourceManager.GetObject(id, Resources.Culture);
            return image == null ? null : PictureConverter.ToPicture(image);
        }

        #endregion

        /// <summary>
        /// AxHost holds the only framework conversion from an Image to an OLE picture; it is
        /// protected, hence the subclass.
        /// </summary>
        private class PictureConverter : AxHost
        {
            private PictureConverter() : base(string.Empty)
            {
            }

            public static stdole.IPictureDisp ToPicture(Image image)
            {
                return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }
        }
    }
}
