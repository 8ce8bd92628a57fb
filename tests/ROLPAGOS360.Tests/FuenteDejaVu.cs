using PdfSharp.Fonts;

namespace ROLPAGOS360.Tests;

/// <summary>
/// PDFsharp 6 finds no fonts on Linux by itself: every family the exports ask for ("Arial")
/// resolves to DejaVu Sans (fonts-dejavu-core), with bold and italic simulated.
/// </summary>
public sealed class FuenteDejaVu : IFontResolver
{
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        => new("DejaVuSans", bold, italic);

    public byte[] GetFont(string faceName)
        => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
}
