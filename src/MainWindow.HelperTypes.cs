/*
 * Nested helper types for MainWindow. Two classes hold parsed network nodes and links, with ids,
 * endpoints, optional elevations and offsets, and vertex lists. Records describe geometry edit
 * targets and tool definitions. A slot class bundles the window and controls of a floating page. A
 * handler answers HTTP requests through a supplied delegate. A small glTF 2.0 writer appends typed
 * arrays to one binary buffer, records a buffer view and an accessor for each as JSON fragments,
 * and embeds the buffer as base64 when the file is written.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using HydroStudio.Contracts;
using ContractTool = HydroStudio.Contracts.ToolInfoDto;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace HydroStudio
{
    public partial class MainWindow
    {
		private sealed partial class ParsedNetNode
        {
            public string Id = "";
            public string Kind = "junction";
            public string Path = "";
        }
        private sealed class ParsedNetLink
        {
            public int Index;
            public string Id = "";
            public string Path = "";
            public string From = "";
            public string To = "";
            /// <summary>
            /// These are nullable so that an elevation or offset left unset stays distinct from a
            /// real zero.
            /// </summary>
            public double? ZFrom;
            public double? ZTo;
            public double? FromOffset;
            public double? ToOffset;
            public List<Point> Vertices = new();
            public bool IsRegulator;
            public string GroupKey = "";
            public string GroupLabel = "";
        }
        /// <summary>
        /// Apply carries the edit to run for this target. Structural defaults to false and Path to
        /// null when they are not given.
        /// </summary>
        internal sealed record GeoTarget(string Group, string Title, string Detail, Action Apply, bool Structural = false, string? Path = null);

        private sealed class MultiMonitorFloatingSlot
        {
            public string SlotKey { get; init; } = "";
            public int PageIndex { get; init; }
            public global::System.Windows.Window Window { get; init; } = null!;
            public ContentControl Host { get; init; } = null!;
            public TextBlock TitleInfo { get; init; } = null!;
            public TextBlock BarTitle { get; init; } = null!;
            public Button RunButton { get; init; } = null!;
            public Button DockButton { get; init; } = null!;
            /// <summary>
            /// This is the only settable member; the other properties are fixed once the object
            /// initializer runs.
            /// </summary>
            public bool ClosingInternally { get; set; }
        }
        private sealed class DelegateHttpMessageHandler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, Task<HttpResponseMessage>> _responder;
            public DelegateHttpMessageHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> responder) => _responder = responder;
            /// <summary>
            /// Every request goes straight to the responder delegate, and the cancellation token is
            /// not passed on to it.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken) => _responder(request);
        }

        // Ultra-small glTF 2.0 writer with an embedded base64 BIN buffer (no
        // external files). Element sets are built directly as packed arrays.
        private sealed class MiniGltf
        {
            /// <summary>
            /// _bin holds the bytes of the single buffer 0. _views and _accs hold ready-made JSON
            /// objects, and each object's position in its list is the index that other glTF objects
            /// refer to.
            /// </summary>
            private readonly List<byte> _bin = new();
            private readonly List<string> _views = new();
            private readonly List<string> _accs = new();
            /// <summary>
            /// Uses round-trip formatting with the invariant culture, so the decimal separator is
            /// always a dot whatever the machine's locale.
            /// </summary>
            internal static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);

            private int Add(byte[] data, int compType, int count, string type, string extra = "")
            {
                while (_bin.Count % 4 != 0) _bin.Add(0);
                _views.Add($"{{\"buffer\":0,\"byteOffset\":{_bin.Count},\"byteLength\":{data.Length}}}");
                _bin.AddRange(data);
                // The new accessor refers to the view just added, and the method returns the
                // accessor's index.
                _accs.Add($"{{\"bufferView\":{_views.Count - 1},\"componentType\":{compType},\"count\":{count},\"type\":\"{type}\"{extra}}}");
                return _accs.Count - 1;
            }

            /// <summary>
            /// Copies the floats' raw memory bytes. The element count is v.Length / comps, so 12
            /// floats with comps 3 give an accessor of 4 elements.
            /// </summary>
            public int Floats(float[] v, string type, int comps)
            {
                var b = new byte[v.Length * 4];
                Buffer.BlockCopy(v, 0, b, 0, b.Length);
                string extra = "";
                if (type == "VEC3")
                {
                    // For each of the three components c, this takes the minimum over elements i
                    // of v[i*3+c]. The Min and Max calls throw on an empty array.
                    var mn = Enumerable.Range(0, 3).Select(c => Enumerable.Range(0, v.Length / 3)
                        .Min(i => v[i * 3 + c])).ToArray();
                    var mx = Enumerable.Range(0, 3).Select(c => Enumerable.Range(0, v.Length / 3)
                        .Max(i => v[i * 3 + c])).ToArray();
                    extra = ",\"min\":[" + string.Join(",", mn.Select(x => N(x))) + "],\"max\":[" +
                            string.Join(",", mx.Select(x => N(x))) + "]";
                }
                // 5126 is the glTF FLOAT component type. 5123 below is UNSIGNED_SHORT and 5121 is
                // UNSIGNED_BYTE.
                return Add(b, 5126, v.Length / comps, type, extra);
            }
            public int UShorts(ushort[] v, string type, int comps)
            { var b = new byte[v.Length * 2]; Buffer.BlockCopy(v, 0, b, 0, b.Length); return Add(b, 5123, v.Length / comps, type); }
            public int UBytes(byte[] v, string type, int comps) => Add((byte[])v.Clone(), 5121, v.Length / comps, type);

            /// <summary>
            /// Aligns and appends bytes like Add, but adds only a buffer view and no accessor. It
            /// returns the view index.
            /// </summary>
            private int RawView(byte[] data)
            {
                while (_bin.Count % 4 != 0) _bin.Add(0);
                _views.Add($"{{\"buffer\":0,\"byteOffset\":{_bin.Count},\"byteLength\":{data.Length}}}");
                _bin.AddRange(data);
                return _views.Count - 1;
            }

            /// <summary>
            /// Builds a float accessor of count elements where only the elements listed in indices
            /// take the matching entries of values. Without baseValues the accessor has no
            /// bufferView, so glTF readers start from zeros. With baseValues the base view is
            /// appended before the index and value views.
            /// </summary>
            public int SparseFloats(int count, string type, ushort[] indices, float[] values, float[]? baseValues = null)
            {
                var ib = new byte[indices.Length * 2]; Buffer.BlockCopy(indices, 0, ib, 0, ib.Length);
                var vb = new byte[values.Length * 4]; Buffer.BlockCopy(values, 0, vb, 0, vb.Length);
                string bv = "";
                if (baseValues != null)
                { var bb = new byte[baseValues.Length * 4]; Buffer.BlockCopy(baseValues, 0, bb, 0, bb.Length); bv = $"\"bufferView\":{RawView(bb)},"; }
                // Indices are stored as UNSIGNED_SHORT, so they cannot address elements above
                // 65535.
                int iv = RawView(ib), vv = RawView(vb);
                _accs.Add("{" + bv + $"\"componentType\":5126,\"count\":{count},\"type\":\"{type}\"," +
                          $"\"sparse\":{{\"count\":{indices.Length},\"indices\":{{\"bufferView\":{iv},\"componentType\":5123}}," +
                          $"\"values\":{{\"bufferView\":{vv}}}}}}}");
                return _accs.Count - 1;
            }

            /// <summary>
            /// body must be comma-separated top-level JSON members without braces, such as meshes
            /// or nodes that use the accessor indices returned earlier. The buffer byteLength
            /// includes the padding bytes.
            /// </summary>
            public string Write(string path, string body)
            {
                string json = "{\"asset\":{\"version\":\"2.0\"}," + body +
                              ",\"accessors\":[" + string.Join(",", _accs) + "],\"bufferViews\":[" + string.Join(",", _views) +
                              "],\"buffers\":[{\"byteLength\":" + _bin.Count + ",\"uri\":\"data:application/octet-stream;base64," +
                              Convert.ToBase64String(_bin.ToArray()) + "\"}]}";
                File.WriteAllText(path, json);
                return path;
            }
        }

        internal sealed record ToolChoice(string Value, string Label);
        /// <summary>
        /// Default is held as a JsonElement, so it keeps its JSON value kind as given instead of
        /// being converted to one .NET type.
        /// </summary>
        private sealed record ToolField(string Key, string Label, string Unit, string Kind, JsonElement Default, List<ToolChoice> Choices, string WhenKey, string[] WhenValues, string Help, string Group = "", bool Advanced = false);
        private sealed partial record ToolDef(string Name, string Category, string Title, string Summary, string Basis, List<ToolField> Fields, List<ToolGroupDto>? Groups = null);
    }
}
