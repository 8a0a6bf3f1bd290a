/*
 * Landing media options: two built-in GIFs or a custom upload, numbered from 1.
 */
namespace Payment.Models.Landing
{
    public enum LandingMediaChoice
    {
        DefaultGif1 = 1,
        DefaultGif2 = 2,
        CustomUpload = 3
    }
}
