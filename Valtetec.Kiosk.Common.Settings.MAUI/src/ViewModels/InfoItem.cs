namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

/// <summary>
/// آیتم اطلاعاتی
/// </summary>
/// <param name="Title">موضوع اطلاعات</param>
/// <param name="Value">مقدار اطلاعات</param>
public record InfoItem(string Title, string Value)
{

}
