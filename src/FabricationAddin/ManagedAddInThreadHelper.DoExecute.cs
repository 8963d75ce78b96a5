namespace FabricationAddin
{
    public partial class ManagedAddInThreadHelper
    {
        // Start of the STA thread that ExecuteAddIn makes.
        private void DoExecute()
        {
            ManagedAddInManager.Execute(this.mWhich);
        }
    }

    // The host's native interface for the helper; nothing here calls into it.
    public struct AddInThreadHelperAppInterface
    {
    }
}
