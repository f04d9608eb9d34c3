// Stand-in for Office's ribbon interfaces (Microsoft.Office.Core), which Office itself provides;
// only the members the add-in uses, with Office's names and shapes.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}
