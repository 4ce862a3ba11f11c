/*
 * Narrows license validity to keys that pass the base check and carry product code MW with feature
 * P. The client creates such keys and opens the purchase page.
 */
namespace MsiWrapper
{
	using Mellator.License;

	public class MsiWrapperLicenseKey : LicenseKey
	{
		public override bool IsValid
		{
			get
			{
				if (!base.IsValid) return false;
				if (ProductCode != "MW") return false;
				if (Features != "P") return false;
				return true;
			}
		}
	}

	public class MsiWrapperLicenseClient : LicenseClient
	{
		public override LicenseKey NewLicenseKey()
		{
			return new MsiWrapperLicenseKey();
		}

		public override void Buy(System.Windows.Forms.IWin32Window owner)
		{
			Utility.OpenWebSite(Utility.LinkTarget.GoPro);
		}
	}
}
