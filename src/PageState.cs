using Bpdf;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;

namespace Bpdf
{
    /// <summary>
    /// Record value equality makes entries with equal source index and rotation compare equal.
    /// </summary>
    sealed record class PageState(int SourceIndex, int RotationDelta);
}
