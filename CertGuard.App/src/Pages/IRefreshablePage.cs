/*
 * Implemented by pages that can reload their displayed data when asked.
 */
namespace CertGuard.App.Pages
{
    public interface IRefreshablePage
{
    void RefreshData();
}
}
