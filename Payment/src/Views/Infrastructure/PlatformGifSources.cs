/*
 * Supplies scanner GIF animations as file image sources, each named by its packaged file name.
 */
namespace Payment.Views.Infrastructure;

internal static class PlatformGifSources
{
	/// <summary>
	/// Each read calls Create again, so it returns a new source object.
	/// </summary>
	public static ImageSource BarcodeScanner =>
		Create(
			androidAssetPath: "animations/barcodescanning.gif",
			packagedFileName: "barcodescanning.gif");

	public static ImageSource ScannerArrow =>
		Create(
			androidAssetPath: "animations/arrow.gif",
			packagedFileName: "arrow.gif");

	private static ImageSource Create(string androidAssetPath, string packagedFileName)
	{
		return new FileImageSource
		{
			File = packagedFileName
		};
	}
}
