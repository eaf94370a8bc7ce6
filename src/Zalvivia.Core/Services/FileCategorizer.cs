/*
 * Maps a file name's extension to a relative folder path used as its download category. Most paths
 * have two levels, such as Videolar/MP4, and a few have one, like Torrentler. Lookup is
 * case-insensitive and only the last extension counts. Files with no extension or an unmapped one
 * go to the top-level Diğer folder.
 */
namespace Zalvivia.Core.Services;

public static class FileCategorizer
{
    /// <summary>
    /// Joins with the platform directory separator, so values are path fragments (with backslashes
    /// on Windows) rather than display labels.
    /// </summary>
    private static string Cat(string root, string child) => Path.Combine(root, child);

    public static string GetCategory(string fileName)
    {
        // GetExtension returns only the final suffix, including the dot. "Movie.MKV" yields
        // ".MKV", which matches Videolar/MKV, and "backup.tar.gz" yields ".gz", which gives
        // Arşivler/Sıkıştırılmış.
        var ext = Path.GetExtension(fileName);
        // Names such as "README", or names ending in a dot, have an empty extension.
        if (string.IsNullOrEmpty(ext)) return "Diğer";
        return ExtensionToCategory.TryGetValue(ext, out var cat) ? cat : "Diğer";
    }

    /// <summary>
    /// Indexer-style entries overwrite instead of throwing, so a repeated extension silently keeps
    /// its last value. Subfolder names recur under different roots: Videolar/Diğer,
    /// Müzik/Sıkıştırılmış and Arşivler/Sıkıştırılmış are separate folders, and all differ from the
    /// top-level Diğer fallback.
    /// </summary>
    private static readonly Dictionary<string, string> ExtensionToCategory = new(StringComparer.OrdinalIgnoreCase)
    {
        // Videolar — ana medya türü kökü, konteyner alt kategori
        [".mp4"]  = Cat("Videolar", "MP4"),
        [".m4v"]  = Cat("Videolar", "MP4"),
        [".mkv"]  = Cat("Videolar", "MKV"),
        [".webm"] = Cat("Videolar", "WebM"),
        [".avi"]  = Cat("Videolar", "Diğer"),
        [".mov"]  = Cat("Videolar", "Diğer"),
        [".wmv"]  = Cat("Videolar", "Diğer"),
        [".flv"]  = Cat("Videolar", "Diğer"),
        [".ts"]   = Cat("Videolar", "Diğer"),
        [".mpg"]  = Cat("Videolar", "Diğer"),
        [".mpeg"] = Cat("Videolar", "Diğer"),
        [".3gp"]  = Cat("Videolar", "Diğer"),

        // Ses — ana medya türü kökü, codec sınıfı alt kategori
        [".flac"] = Cat("Müzik", "Kayıpsız"),
        [".wav"]  = Cat("Müzik", "Kayıpsız"),
        [".mp3"]  = Cat("Müzik", "Sıkıştırılmış"),
        [".aac"]  = Cat("Müzik", "Sıkıştırılmış"),
        [".ogg"]  = Cat("Müzik", "Sıkıştırılmış"),
        [".wma"]  = Cat("Müzik", "Sıkıştırılmış"),
        [".m4a"]  = Cat("Müzik", "Sıkıştırılmış"),
        [".opus"] = Cat("Müzik", "Sıkıştırılmış"),

        // Görseller — ana medya türü kökü, format sınıfı alt kategori
        [".jpg"]  = Cat("Görseller", "Fotoğraflar"),
        [".jpeg"] = Cat("Görseller", "Fotoğraflar"),
        [".heic"] = Cat("Görseller", "Fotoğraflar"),
        [".tiff"] = Cat("Görseller", "Fotoğraflar"),
        [".png"]  = Cat("Görseller", "Grafikler"),
        [".webp"] = Cat("Görseller", "Grafikler"),
        [".gif"]  = Cat("Görseller", "Grafikler"),
        [".bmp"]  = Cat("Görseller", "Grafikler"),
        [".svg"]  = Cat("Görseller", "Vektör"),
        // Belgeler — kök sabit "Belgeler", format sınıfı alt kategori
        [".pdf"]  = Cat("Belgeler", "PDF"),
        [".doc"]  = Cat("Belgeler", "Office"),
        [".docx"] = Cat("Belgeler", "Office"),
        [".xls"]  = Cat("Belgeler", "Office"),
        [".xlsx"] = Cat("Belgeler", "Office"),
        [".ppt"]  = Cat("Belgeler", "Office"),
        [".pptx"] = Cat("Belgeler", "Office"),
        [".odt"]  = Cat("Belgeler", "Office"),
        [".txt"]  = Cat("Belgeler", "Metin"),
        [".csv"]  = Cat("Belgeler", "Metin"),
        [".rtf"]  = Cat("Belgeler", "Metin"),
        [".epub"] = Cat("Belgeler", "E-Kitap"),
        [".mobi"] = Cat("Belgeler", "E-Kitap"),

        // Arşivler — kök sabit "Arşivler", format sınıfı alt kategori
        [".zip"]  = Cat("Arşivler", "Sıkıştırılmış"),
        [".rar"]  = Cat("Arşivler", "Sıkıştırılmış"),
        [".7z"]   = Cat("Arşivler", "Sıkıştırılmış"),
        [".tar"]  = Cat("Arşivler", "Sıkıştırılmış"),
        [".gz"]   = Cat("Arşivler", "Sıkıştırılmış"),
        [".bz2"]  = Cat("Arşivler", "Sıkıştırılmış"),
        [".xz"]   = Cat("Arşivler", "Sıkıştırılmış"),
        [".iso"]  = Cat("Arşivler", "Disk Kalıpları"),
        [".img"]  = Cat("Arşivler", "Disk Kalıpları"),

        // Programlar — kök sabit "Programlar", platform/dağıtım sınıfı alt kategori
        [".exe"]  = Cat("Programlar", "Windows"),
        [".msi"]  = Cat("Programlar", "Windows"),
        [".msix"] = Cat("Programlar", "Windows"),
        [".appx"] = Cat("Programlar", "Windows"),
        [".apk"]  = Cat("Programlar", "Android"),
        [".aab"]  = Cat("Programlar", "Android"),

        // Kod — sabit "Geliştirme", dil/amaç alt kategori
        [".cs"]   = Cat("Geliştirme", "Kaynak Kod"),
        [".java"] = Cat("Geliştirme", "Kaynak Kod"),
        [".cpp"]  = Cat("Geliştirme", "Kaynak Kod"),
        [".c"]    = Cat("Geliştirme", "Kaynak Kod"),
        [".h"]    = Cat("Geliştirme", "Kaynak Kod"),
        [".py"]   = Cat("Geliştirme", "Kaynak Kod"),
        [".js"]   = Cat("Geliştirme", "Web"),
        [".tsx"]  = Cat("Geliştirme", "Web"),
        [".html"] = Cat("Geliştirme", "Web"),
        [".htm"]  = Cat("Geliştirme", "Web"),
        [".css"]  = Cat("Geliştirme", "Web"),
        [".json"] = Cat("Geliştirme", "Veri-Yapılandırma"),
        [".xml"]  = Cat("Geliştirme", "Veri-Yapılandırma"),
        [".yaml"] = Cat("Geliştirme", "Veri-Yapılandırma"),
        [".yml"]  = Cat("Geliştirme", "Veri-Yapılandırma"),
        [".sql"]  = Cat("Geliştirme", "Veri-Yapılandırma"),
        [".ps1"]  = Cat("Geliştirme", "Betikler"),
        [".bat"]  = Cat("Geliştirme", "Betikler"),
        [".cmd"]  = Cat("Geliştirme", "Betikler"),
        [".sh"]   = Cat("Geliştirme", "Betikler"),

        // Torrent
        [".torrent"] = "Torrentler",

        // Yazı tipleri
        [".ttf"]   = "Yazı Tipleri",
        [".otf"]   = "Yazı Tipleri",
        [".woff"]  = "Yazı Tipleri",
        [".woff2"] = "Yazı Tipleri",

        // 3D — kök sabit "3D", tür alt kategorisi
        [".obj"]   = Cat("3D", "Modeller"),
        [".fbx"]   = Cat("3D", "Modeller"),
        [".stl"]   = Cat("3D", "Modeller"),
        [".blend"] = Cat("3D", "Projeler")
    };
}
