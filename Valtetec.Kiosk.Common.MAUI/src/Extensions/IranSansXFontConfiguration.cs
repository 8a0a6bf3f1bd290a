/*
 * Registers the IRANSansX font family in two variants of ten weights each. Each alias is a family
 * prefix plus a weight number, so XAML can pick a weight by name, for example
 * FontFamily="IRANSansX700" for the Bold file.
 */
using Microsoft.Maui.Hosting;

namespace Valtetec.Kiosk.Common.MAUI.Extensions
{
    public static class IranSansXFontConfiguration
    {
        public static void AddIranSansX(this IFontCollection fonts)
        {
            // Arabic Font
            fonts.AddFont("IRANSansX-Thin.ttf", "IRANSansX100");
            // Each file name must match a font file bundled with the app; the alias is the name
            // that styles and views refer to.
            fonts.AddFont("IRANSansX-UltraLight.ttf", "IRANSansX200");
            fonts.AddFont("IRANSansX-Light.ttf", "IRANSansX300");
            fonts.AddFont("IRANSansX-Regular.ttf", "IRANSansX400");
            fonts.AddFont("IRANSansX-Medium.ttf", "IRANSansX500");
            fonts.AddFont("IRANSansX-DemiBold.ttf", "IRANSansX600");
            fonts.AddFont("IRANSansX-Bold.ttf", "IRANSansX700");
            fonts.AddFont("IRANSansX-ExtraBold.ttf", "IRANSansX800");
            fonts.AddFont("IRANSansX-Black.ttf", "IRANSansX900");
            fonts.AddFont("IRANSansX-ExtraBlack.ttf", "IRANSansX950");

            // Persian Number
            fonts.AddFont("IRANSansXFaNum-Thin.ttf", "IRANSansXFA100");
            // The FaNum files take the IRANSansXFA prefix, so the same weight in this variant is,
            // for example, IRANSansXFA400.
            fonts.AddFont("IRANSansXFaNum-UltraLight.ttf", "IRANSansXFA200");
            fonts.AddFont("IRANSansXFaNum-Light.ttf", "IRANSansXFA300");
            fonts.AddFont("IRANSansXFaNum-Regular.ttf", "IRANSansXFA400");
            fonts.AddFont("IRANSansXFaNum-Medium.ttf", "IRANSansXFA500");
            fonts.AddFont("IRANSansXFaNum-DemiBold.ttf", "IRANSansXFA600");
            fonts.AddFont("IRANSansXFaNum-Bold.ttf", "IRANSansXFA700");
            fonts.AddFont("IRANSansXFaNum-ExtraBold.ttf", "IRANSansXFA800");
            fonts.AddFont("IRANSansXFaNum-Black.ttf", "IRANSansXFA900");
            fonts.AddFont("IRANSansXFaNum-ExtraBlack.ttf", "IRANSansXFA950");
        }
    }
}
