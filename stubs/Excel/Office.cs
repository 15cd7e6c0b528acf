// Stand-in for Excel, over ClosedXML: the Office ribbon interfaces an add-in implements or
// receives. Mono has no COM, so these are plain .NET interfaces. IDTExtensibility2 and its enums
// come from the Microsoft.VisualStudio.Interop package, which stdole brings along.

namespace Microsoft.Office.Core
{
    #region ribbon

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    #endregion
}
