// Stand-in for the Mellator licence library. Its licence server can't be had, so no key is ever
// valid: the stand-in always refuses.
namespace Mellator.License
{
	public class LicenseKey
	{
		public string ProductCode { get; set; }
		public string Features { get; set; }

		public virtual bool IsValid
		{
			get { return false; }
		}
	}

	public abstract class LicenseClient
	{
		public abstract LicenseKey NewLicenseKey();
		public abstract void Buy(System.Windows.Forms.IWin32Window owner);
	}
}
