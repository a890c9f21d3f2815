using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DravoTor.Core;

namespace DravoTor;

/// <summary>
/// The news picture shown large over the launcher; Escape or a click closes it.
/// </summary>
public partial class NewsImageViewer : Window
{
    public NewsImageViewer(BitmapSource image, LauncherLanguage language)
    {
        InitializeComponent();
        Picture.Source = image;
        Hint.Text = language.IsEnglish ? "Click or press Esc to close" : "คลิกหรือกด Esc เพื่อปิด";
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(language.Culture.Name);
    }

    private void ViewerKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }

    private void ViewerClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Close();
    }
}
