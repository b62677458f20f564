/*
 * Declares a plain mutable row record of public fields holding text, indent, geometry references
 * and derived values, with no behavior of its own.
 */
using System.Text.Json;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Calsavel.CadShape;

namespace Calsavel {
public sealed class BRow
{
    /// <summary>
    /// Only Dot gets an initial value here; Key, Kind and Label start as null.
    /// </summary>
    public string Key, Kind, Label, Dot = "·";
    public int Indent;
    public bool Editable = true;
    public SurfaceBody Body;
    public Edge Edge;
    public string Side;
    public List<Face> Faces = new List<Face>();
    public Roles.Tag Tag;
    public string Default, TypeText, ValueText, DirText;
    public double[] OutNormal;
    public double OpeningArea;
}

}
