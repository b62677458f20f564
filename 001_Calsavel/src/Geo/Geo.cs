using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calsavel.Geo
{
    // A refusal with a stable code and a readable sentence.
    public sealed class GeoProblem : Exception
    {
        public string Code { get; }
        /// <summary>
        /// Callers branch on Code; the message is text meant for people.
        /// </summary>
        public GeoProblem(string code, string text) : base(text) { Code = code; }
    }

    // A stage of work and how far along it is, in percent.
    public readonly struct GeoProgress
    {
        public string Stage { get; }
        public int Pct { get; }
        public GeoProgress(string stage, int pct) { Stage = stage; Pct = pct; }
        /// <summary>
        /// new GeoProgress("load", 40) prints "load 40 %"; Pct is not clamped.
        /// </summary>
        public override string ToString() => $"{Stage} {Pct} %";
    }
}
