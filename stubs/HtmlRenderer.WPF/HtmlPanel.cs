// Stand-in for the HTML renderer controls (TheArtOfDev.HtmlRenderer.WPF).
namespace TheArtOfDev.HtmlRenderer.WPF
{
}
