/*
 * Lists the three ways the wizard can seed the initial ledger data.
 */
namespace CertGuard.App.Forms
{
    /// <summary>首启向导选择的数据起步方式</summary>
    public enum WizardStartMode
    {
        Blank = 0,
        Demo = 1,
        Import = 2
    }
}
