using System.Windows.Controls;
using Torrerio.Arsip.App.Views.Pages;

namespace Torrerio.Arsip.App.Helpers;

/// <summary>Baris ikon folder kuning + label untuk pohon pemilih folder, sama seperti pohon Pustaka.</summary>
public static class FolderPickerHeader
{
    public static StackPanel CreateYellowFolderRow(string label) => DokumenListPage.CreateFolderHeader(label);
}
