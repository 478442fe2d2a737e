/*
 * Converts a DWG or DXF drawing into the IR document model and collects warnings about anything it
 * drops. ReadFile picks a reader by file extension, and FromCad hands the loaded CadDocument to a
 * fresh Converter. Converter fills one IrDocument in a fixed order: layers, text styles, user
 * blocks, top-level entities, and then group metadata. Group metadata comes first from XRecords in
 * a named dictionary; entity XData is the fallback for any group ID those XRecords did not define.
 * Unsupported entity kinds are counted per object name and reported as one summary warning per
 * kind at the end.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.XData;
using DaldaVo.IR;
using CSMath;

namespace DaldaVo.IO.ACadSharp
{
    public static class AcadReader
    {
        public static AcadReadResult ReadFile(string path)
        {
            // The extension is lowercased, so ".DWG" and ".Dxf" are accepted. A path with no
            // extension gives an empty string and ends in the ArgumentException.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            CadDocument doc = ext switch
            {
                ".dwg" => DwgReader.Read(path),
                ".dxf" => DxfReader.Read(path),
                _ => throw new ArgumentException($"Chỉ đọc được .dwg/.dxf, nhận '{ext}'."),
            };
            return FromCad(doc);
        }

        /// <summary>
        /// Each call builds a new Converter, so warnings, skip counts and XData groups never carry
        /// over between documents.
        /// </summary>
        public static AcadReadResult FromCad(CadDocument doc) => new Converter(doc).Run();

        private static IrPoint3 P(XYZ p) => new(p.X, p.Y, p.Z);

        private static double Deg(double rad) => rad * 180.0 / Math.PI;

        /// <summary>
        /// Holds the state of a single conversion. Run must be called only once per instance,
        /// because every field accumulates and nothing is reset.
        /// </summary>
        private sealed class Converter
        {
            private readonly CadDocument _cad;
            private readonly IrDocument _ir = new();
            private readonly List<string> _warnings = new();
            /// <summary>
            /// Counts skipped entities by their ObjectName, from both model space and block
            /// definitions. Run turns each key into one warning.
            /// </summary>
            private readonly Dictionary<string, int> _skipped = new();
            /// <summary>
            /// Group data read from entity XData, keyed by group ID with ordinal comparison. Only
            /// the first entity that carries a generator for an ID fills its entry.
            /// </summary>
            private readonly Dictionary<string, (string GenId, string ParamsJson, string SourceJson)> _xdataGroups = new(StringComparer.Ordinal);

            public Converter(CadDocument doc) => _cad = doc;

            public AcadReadResult Run()
            {
                // A layer whose color is a true color or outside 1..255 falls back to ACI 7. A
                // missing line type becomes "Continuous".
                foreach (var layer in _cad.Layers)
                    _ir.EnsureLayer(layer.Name, ColorIndex(layer.Color) ?? 7, layer.LineType?.Name ?? "Continuous");

                foreach (var style in _cad.TextStyles.Where(s => !string.IsNullOrEmpty(s.Name)))
                    _ir.EnsureTextStyle(style.Name, style.Filename ?? string.Empty, style.Width);

                // Blocks are converted before the entities that insert them. Their contents go
                // through Convert as well, so skipped kinds inside blocks add to the same tally.
                foreach (var block in _cad.BlockRecords.Where(IsUserBlock))
                    _ir.Blocks.Add(ConvertBlock(block));

                foreach (var entity in _cad.Entities)
                {
                    var ir = Convert(entity);
                    if (ir is null) continue;
                    // Only top-level entities get a GroupId. Entities inside block definitions
                    // keep whatever Convert leaves.
                    ir.GroupId = GroupIdOf(entity);
                    _ir.Entities.Add(ir);
                    CollectXDataGroup(entity, ir.GroupId);
                }

                ReadGroups();

                // XRecord groups from ReadGroups win: an XData group is added only when no group
                // with the same ID already exists. The comparison is ordinal, so IDs differing
                // only in case are both kept.
                foreach (var (id, (gen, pj, sj)) in _xdataGroups.Where(x => _ir.Groups.All(g => g.Id != x.Key)))
                    _ir.Groups.Add(new IrGroup { Id = id, GeneratorId = gen, Params = ParseParams(id, pj), Source = ParseParams(id, sj) });

                // These summaries come after any hatch or parameter warnings raised during
                // conversion.
                foreach (var (name, count) in _skipped)
                    _warnings.Add($"Bỏ qua {count} đối tượng {name} (chưa hỗ trợ trong IR).");

                return new AcadReadResult(_ir, _warnings);
            }

            /// <summary>
            /// Rejects names starting with '*' (such as *Model_Space) or containing '|', and
            /// records with no block entity. The latter is why ConvertBlock can use the
            /// null-forgiving operator.
            /// </summary>
            private static bool IsUserBlock(BlockRecord b) =>
                !b.Name.StartsWith('*') && !b.Name.Contains('|') && b.BlockEntity is not null;

            private IrBlock ConvertBlock(BlockRecord b)
            {
                var block = new IrBlock
                {
                    Name = b.Name,
                    BasePoint = P(b.BlockEntity!.BasePoint),
                    Description = string.IsNullOrEmpty(b.BlockEntity.Comments) ? null : b.BlockEntity.Comments,
                };
                foreach (var e in b.Entities)
                {
                    // Attribute definitions are stored as block attribute metadata rather than as
                    // drawable entities, with the same position and alignment rules as plain text.
                    if (e is AttributeDefinition def)
                    {
                        block.Attributes.Add(new IrAttributeDef
                        {
                            Tag = def.Tag,
                            Prompt = def.Prompt,
                            Default = def.Value,
                            Position = TextPosition(def),
                            Height = def.Height,
                            Align = TextAlign(def),
                            Layer = def.Layer?.Name ?? "0",
                            Invisible = def.Flags.HasFlag(AttributeFlags.Hidden),
                        });
                        continue;
                    }
                    var ir = Convert(e);
                    if (ir is not null) block.Entities.Add(ir);
                }
                return block;
            }

            private IrEntity? Convert(Entity e)
            {
                IrEntity? ir = e switch
                {
                    Point p => new IrPointEntity { Location = P(p.Location) },
                    Line l => new IrLine { Start = P(l.StartPoint), End = P(l.EndPoint) },
                    // Arc kế thừa Circle — kiểm Arc trước, góc lưu radian.
                    Arc a => new IrArc { Center = P(a.Center), Radius = a.Radius, StartAngle = Deg(a.StartAngle), EndAngle = Deg(a.EndAngle) },
                    Circle c => new IrCircle { Center = P(c.Center), Radius = c.Radius },
                    LwPolyline lw => new IrPolyline
                    {
                        Closed = lw.IsClosed,
                        Elevation = lw.Elevation,
                        Vertices = lw.Vertices.Select(v => new IrVertex(v.Location.X, v.Location.Y, v.Bulge)).ToList(),
                    },
                    Polyline2D pl => new IrPolyline
                    {
                        Closed = pl.IsClosed,
                        Elevation = pl.Elevation,
                        Vertices = pl.Vertices.Select(v => new IrVertex(v.Location.X, v.Location.Y, v.Bulge)).ToList(),
                    },
                    MText mt => new IrMText
                    {
                        Value = string.Join('\n', mt.GetPlainTextLines()),
                        Position = P(mt.InsertPoint),
                        Height = mt.Height,
                        Width = mt.RectangleWidth,
                        Rotation = Deg(mt.Rotation),
                        Attachment = (IrAttachment)Math.Clamp((int)mt.AttachmentPoint - 1, 0, 8),
                        Style = mt.Style?.Name,
                    },
                    // AttributeEntity kế thừa TextEntity nhưng nó là instance của block —
                    // bỏ qua, giá trị đã lưu qua IrInsert.Attributes.
                    TextEntity t when t is not AttributeBase => new IrText
                    {
                        Value = t.Value,
                        Position = TextPosition(t),
                        Height = t.Height,
                        Rotation = Deg(t.Rotation),
                        Align = TextAlign(t),
                        Style = t.Style?.Name,
                    },
                    Insert ins when !ins.Block.Name.StartsWith('*') => new IrInsert
                    {
                        Block = ins.Block.Name,
                        Position = P(ins.InsertPoint),
                        ScaleX = ins.XScale,
                        ScaleY = ins.YScale,
                        Rotation = Deg(ins.Rotation),
                        Attributes = ins.Attributes.Count == 0 ? null
                            : ins.Attributes
                                .GroupBy(a => a.Tag, StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase),
                    },
                    Hatch h => ConvertHatch(h),
                    _ => null,
                };
                // A hatch that ConvertHatch rejects also lands here, so it gets both its own
                // warning and a count in the skipped tally.
                if (ir is null)
                {
                    _skipped[e.ObjectName] = _skipped.GetValueOrDefault(e.ObjectName) + 1;
                    return null;
                }
                ir.Layer = e.Layer?.Name ?? "0";
                // ByLayer maps to null and ByBlock to 0. Any other color gets its ACI index, or
                // null when it is a true color.
                ir.Color = e.Color.IsByLayer ? null : e.Color.IsByBlock ? 0 : ColorIndex(e.Color);
                return ir;
            }

            // Boundary path → danh sách loop: arc/ellipse/spline xấp xỉ thành
            // polyline vertex (độ cong nhỏ — fill chỉ cần đường bao phẳng).
            private IrHatch? ConvertHatch(Hatch h)
            {
                // A solid hatch always gets "SOLID". A patterned hatch whose Pattern is null falls
                // back to "ANSI31".
                var hatch = new IrHatch
                {
                    Pattern = h.IsSolid ? "SOLID" : h.Pattern?.Name ?? "ANSI31",
                    Scale = h.PatternScale,
                    Angle = Deg(h.PatternAngle),
                };
                foreach (var path in h.Paths)
                {
                    var loop = new IrHatchLoop();
                    foreach (var edge in path.Edges)
                    {
                        switch (edge)
                        {
                            case Hatch.BoundaryPath.Polyline pl:
                                // The third IrVertex slot takes the edge vertex's Z component, the
                                // same slot that holds the bulge for LwPolyline vertices.
                                loop.Vertices.AddRange(pl.Vertices.Select(v => new IrVertex(v.X, v.Y, v.Z)));
                                break;
                            case Hatch.BoundaryPath.Line l:
                                // Only the start point is added; the end point is expected to come
                                // from the start of the next edge in the path.
                                loop.Vertices.Add(new IrVertex(l.Start.X, l.Start.Y, 0));
                                break;
                            case Hatch.BoundaryPath.Arc arc:
                                // Curved edges are flattened into 32 straight points (64 for
                                // splines) with bulge 0, so the IR loop holds no arcs from these
                                // edges.
                                loop.Vertices.AddRange(arc.PolygonalVertexes(32).Select(v => new IrVertex(v.X, v.Y, 0)));
                                break;
                            case Hatch.BoundaryPath.Ellipse el:
                                loop.Vertices.AddRange(el.PolygonalVertexes(32).Select(v => new IrVertex(v.X, v.Y, 0)));
                                break;
                            case Hatch.BoundaryPath.Spline sp:
                                loop.Vertices.AddRange(sp.PolygonalVertexes(64).Select(v => new IrVertex(v.X, v.Y, 0)));
                                break;
                        }
                    }
                    // Loops failing IsValid are dropped silently. The warning below fires only
                    // when every loop of the hatch is dropped.
                    if (loop.IsValid) hatch.Loops.Add(loop);
                }
                if (hatch.Loops.Count == 0)
                {
                    _warnings.Add("Bỏ qua một hatch không đọc được biên.");
                    return null;
                }
                return hatch;
            }

            // Đọc thẳng XData DALDAVO của entity — chuỗi đầu tiên là ID group.
            private static string? GroupIdOf(Entity e) =>
                e.ExtendedData.TryGet(AcadWriter.AppName, out var xd)
                    ? xd.Records.OfType<ExtendedDataString>().Select(r => r.Value).FirstOrDefault()
                    : null;

            // Tham số mỗi group (XRecord) dưới DALDAVO_GROUPS — ID = tên
            // XRecord, GeneratorId/Params/Source ở các entry code 1/300/302.
            private void ReadGroups()
            {
                // Returns silently when the groups dictionary is absent, so drawings without it
                // simply rely on the XData fallback in Run.
                if (!_cad.RootDictionary.TryGetEntry<global::ACadSharp.Objects.CadDictionary>(AcadWriter.GroupsDictionary, out var dict) || dict is null)
                    return;
                foreach (var xr in dict.OfType<global::ACadSharp.Objects.XRecord>())
                {
                    var gen = xr.Entries.FirstOrDefault(en => en.Code == AcadWriter.CodeGeneratorId)?.Value as string;
                    // Chunks with the given code are concatenated in entry order, which rebuilds
                    // JSON split across several entries. Non-string values become null, which
                    // string.Concat treats as empty.
                    string Joined(int code) => string.Concat(xr.Entries.Where(en => en.Code == code).Select(en => en.Value as string));
                    // An XRecord without a string generator entry is skipped entirely, together
                    // with its parameters.
                    if (gen != null)
                        _ir.Groups.Add(new IrGroup
                        {
                            Id = xr.Name,
                            GeneratorId = gen,
                            Params = ParseParams(xr.Name, Joined(AcadWriter.CodeParamsChunk)),
                            Source = ParseParams(xr.Name, Joined(AcadWriter.CodeSourceChunk)),
                        });
                }
            }

            // XData DALDAVO của entity mang generator (G:), tham số (P:) và nguồn (S:)
            // — vẫn dựng được IrGroup khi không có XRecord tương ứng.
            // Các chuỗi P:/S: nối lại theo thứ tự.
            private void CollectXDataGroup(Entity e, string? groupId)
            {
                // An ID already collected is not read again, so later entities of the same group
                // cannot overwrite it.
                if (groupId == null || _xdataGroups.ContainsKey(groupId)) return;
                if (!e.ExtendedData.TryGet(AcadWriter.AppName, out var xd)) return;
                var strings = xd.Records.OfType<ExtendedDataString>().Select(r => r.Value).ToList();
                // The prefix is stripped from the first matching string.
                var gen = strings.FirstOrDefault(s => s.StartsWith(AcadWriter.XGenerator, StringComparison.Ordinal))?[AcadWriter.XGenerator.Length..];
                string Joined(string prefix) => string.Concat(strings.Where(s => s.StartsWith(prefix, StringComparison.Ordinal)).Select(s => s[prefix.Length..]));
                // With no generator nothing is stored, so a later entity with the same group ID
                // can still provide the data.
                if (!string.IsNullOrEmpty(gen))
                    _xdataGroups[groupId] = (gen, Joined(AcadWriter.XParams), Joined(AcadWriter.XSource));
            }

            private System.Text.Json.JsonElement? ParseParams(string groupId, string json)
            {
                // An empty string means "no parameters" and produces no warning, unlike malformed
                // JSON.
                if (json.Length == 0) return null;
                // Clone is needed because the using statement disposes the JsonDocument, and the
                // root element would be unusable after that.
                try { using var doc = System.Text.Json.JsonDocument.Parse(json); return doc.RootElement.Clone(); }
                catch (System.Text.Json.JsonException)
                {
                    _warnings.Add($"Tham số group '{groupId}' bị hỏng, bỏ qua.");
                    return null;
                }
            }

            // Text căn trái-baseline dùng insert point, còn lại dùng alignment point.
            private static IrPoint3 TextPosition(TextEntity t) =>
                t.HorizontalAlignment != TextHorizontalAlignment.Left || t.VerticalAlignment != TextVerticalAlignmentType.Baseline
                    ? P(t.AlignmentPoint)
                    : P(t.InsertPoint);

            /// <summary>
            /// Vertical alignment matters only for Center and Middle, so Right with Top still gives
            /// Right. Every other horizontal value, such as Aligned or Fit, maps to Left.
            /// </summary>
            private static IrTextAlign TextAlign(TextEntity t) => t.HorizontalAlignment switch
            {
                TextHorizontalAlignment.Right => IrTextAlign.Right,
                TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle =>
                    t.VerticalAlignment == TextVerticalAlignmentType.Middle ? IrTextAlign.MiddleCenter : IrTextAlign.Center,
                _ => IrTextAlign.Left,
            };

            // TrueColor không có chỉ số ACI — bỏ màu. Chỉ số ngoài 1..255
            // quy về mặc định.
            private static short? ColorIndex(global::ACadSharp.Color c) =>
                !c.IsTrueColor && c.Index is > 0 and < 256 ? c.Index : null;
        }
    }
}
