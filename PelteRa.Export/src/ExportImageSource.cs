using System;
using System.Security.Cryptography;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;


namespace PelteRa.Export
{
    /// <summary>
    /// MigraDocCore takes images as an image source where MigraDoc took a "base64:" string. The
    /// source is named by a hash of the bytes, so two different images never share a name.
    /// </summary>
    public static class ExportImageSource
    {
        public static ImageSource.IImageSource FromBytes(Byte[] content)
        {
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
            return ImageSource.FromBinary(Convert.ToHexString(SHA256.HashData(content)), () => content);
        }
    }
}
