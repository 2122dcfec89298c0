
/*
 * Forwards progress reports from the asynchronous callback interface to the ConfigForm given at
 * construction.
 */
namespace DriverConfig
{
	public class TCallbackObject : IExtConfigAsyncCallback
  {
    private readonly ConfigForm FConfigForm;

    public TCallbackObject(ConfigForm AConfigForm)
    {
      this.FConfigForm = AConfigForm;
    }

    public void SetProgress(int CurrentValue, int MaxValue)
    {
      this.FConfigForm.SetProgress(CurrentValue, MaxValue);
    }
  }
}
