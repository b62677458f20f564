/*
 * Holds the shared indented JSON serializer options and a callback delegate that takes two
 * native-sized integers and returns bool.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

public sealed partial class PostWindow
{
    static readonly JsonSerializerOptions json = new() { WriteIndented = true };

    delegate bool EnumProc(nint h, nint l);
}
