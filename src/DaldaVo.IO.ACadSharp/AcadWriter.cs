/*
 * Converts an IrDocument into an ACadSharp CadDocument and writes it as DXF or DWG. ToCad checks
 * the version name, then a Builder fills the document in a fixed order: layers and text styles,
 * block definitions, main-space entities, and finally the groups dictionary. Entities find layers
 * and styles by name, and inserts find blocks that must already be built. Each group's generator,
 * params and source are stored twice: in extended data on the first main-space entity of the
 * group, and as chunked entries of an XRecord under a root dictionary. HatchPatterns builds
 * approximate line families for non-solid hatches.
 */
using System.IO.Compression;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using DaldaVo.IR;

namespace DaldaVo.IO.ACadSharp;

/// <summary>
/// Ghi <see cref="IrDocument"/> ra .dxf / .dwg qua ACadSharp. Dữ liệu dùng để dựng
/// (params/source) được GIỮ: chép tay vào XRecord của group trong DICTIONARY "DALDAVO_GROUPS",
/// và đóng ấn vào extended data (app DALDAVO) của mọi entity thuộc group trong không gian
/// chính — đọc lại mà không phải parse marker từ comment.
/// </summary>
public static class AcadWriter
{
    /// <summary>
    /// Must be a key of Versions, or every call that relies on the default would throw in ToCad.
    /// </summary>
    public const string DefaultVersion = "R2018";

    /// <summary>
    /// The lookup ignores case, so "r2018" and "R2018" both select AC1032.
    /// </summary>
    static readonly Dictionary<string, ACadVersion> Versions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["R2000"] = ACadVersion.AC1015,
            ["R2004"] = ACadVersion.AC1018,
            ["R2007"] = ACadVersion.AC1021,
            ["R2010"] = ACadVersion.AC1024,
            ["R2013"] = ACadVersion.AC1027,
            ["R2018"] = ACadVersion.AC1032
        };

    public static IReadOnlyCollection<string> SupportedVersions => Versions.Keys;

    public static void WriteDxf(IrDocument ir, string path, string version = DefaultVersion, bool binary = false)
    {
        var doc = ToCad(ir, version);
        DxfWriter.Write(path, doc, binary);
    }

    public static void WriteDwg(IrDocument ir, string path, string version = DefaultVersion)
    {
        var doc = ToCad(ir, version);
        DwgWriter.Write(path, doc);
    }

    /// <summary>Dựng đồ thị ACadSharp.</summary>
    public static CadDocument ToCad(IrDocument ir, string version = DefaultVersion)
    {
        // The version is checked before anything is built, so an unknown name throws
        // ArgumentException that lists the accepted keys.
        if (!Versions.TryGetValue(version, out var av))
            throw new ArgumentException(
                $"Phiên bản '{version}' không hỗ trợ. Dùng: {string.Join(", ", Versions.Keys)}.");
        return new Builder(ir, new CadDocument(av)).Build();
    }

    /// <summary>
    /// IR angles are in degrees and ACadSharp takes radians, so Rad(90) gives π/2; P copies the
    /// three coordinates unchanged.
    /// </summary>
    internal static CSMath.XYZ P(IrPoint3 p) => new(p.X, p.Y, p.Z);
    internal static double Rad(double deg) => deg * Math.PI / 180.0;

    // ----- group "first is the anchor" -----
    public const string AppName = "DALDAVO";
    public const string GroupsDictionary = "DALDAVO_GROUPS";
    /// <summary>
    /// Split size for XRecord entries, which is separate from the smaller split size used for
    /// extended data.
    /// </summary>
    internal const int ChunkSize = 250; // DXF string limit

    // Both reader and writer consult these — they are the storage contract.
    internal const int CodeGeneratorId = 1;
    internal const int CodeParamsChunk = 300;
    /// <summary>
    /// The G:, P: and S: prefixes let the reader tell generator, params and source strings apart
    /// within one flat list of extended-data strings.
    /// </summary>
    internal const string XGenerator = "G:"; // XDATA: group first entity only
    internal const string XParams = "P:";
    internal const int CodeSourceChunk = 302;
    internal const string XSource = "S:";
    /// <summary>
    /// 240 characters plus a two-character prefix gives 242, which stays under the 256 cap.
    /// </summary>
    internal const int XChunkSize = 240; // DXF record cap 256; leave room for "P:"/"S:"

    /// <summary>
    /// Missing params become the literal "null", so params always yield at least one chunk, while a
    /// missing source yields no S: or 302 entries at all.
    /// </summary>
    internal static string ParamsJson(IrGroup g) =>
        g.Params is { } p ? JsonSerializer.Serialize(p) : "null";

    /// <summary>
    /// Splits s into consecutive substrings, for example 600 characters at size 250 give 250, 250
    /// and 100. An empty string yields nothing.
    /// </summary>
    internal static IEnumerable<string> Chunks(string s, int size)
    {
        for (int i = 0; i < s.Length; i += size)
            yield return s.Substring(i, Math.Min(size, s.Length - i));
    }

    /// <summary>Dựng đồ thị ACadSharp từ IR; entity đầu của group = neo.</summary>
    sealed class Builder
    {
        readonly IrDocument ir;
        readonly CadDocument doc;
        /// <summary>
        /// These caches ignore case, matching the case-insensitive lookups on the document tables.
        /// </summary>
        readonly Dictionary<string, Layer> _layers = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, TextStyle> _styles = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, BlockRecord> _blocks = new(StringComparer.OrdinalIgnoreCase);
        AppId? _appId;
        /// <summary>
        /// Holds the group ids that have already received the full generator, params and source
        /// record, so only the first tagged entity of each group gets it.
        /// </summary>
        readonly HashSet<string> _anchored = new(StringComparer.Ordinal);

        public Builder(IrDocument ir, CadDocument doc) { this.ir = ir; this.doc = doc; }

        public CadDocument Build()
        {
            // GetLayer reuses an existing layer, so if a name appears twice the last color wins.
            foreach (var l in ir.Layers)
                GetLayer(l.Name).Color = new global::ACadSharp.Color(l.Color);

            foreach (var s in ir.TextStyles)
            {
                // Reuses a style the document already holds instead of adding a duplicate name. A
                // width factor of zero or less falls back to 1.
                if (!doc.TextStyles.TryGetValue(s.Name, out var cad))
                {
                    cad = new TextStyle(s.Name);
                    doc.TextStyles.Add(cad);
                }
                if (!string.IsNullOrEmpty(s.Font)) cad.Filename = s.Font;
                cad.Width = s.WidthFactor > 0 ? s.WidthFactor : 1;
                _styles[s.Name] = cad;
            }

            // Blocks are built before main-space entities so that ToInsert can find them. An
            // insert inside a block that refers to a block defined later in ir.Blocks throws.
            foreach (var b in ir.Blocks) BuildBlock(b);

            // Only entities accepted by IrDrawable.Has are converted, and main-space entities are
            // tagged with their group.
            foreach (var e in ir.Entities.Where(IrDrawable.Has))
                doc.Entities.Add(Convert(e, tagGroup: true));

            WriteGroups();
            return doc;
        }

        Layer GetLayer(string name)
        {
            if (_layers.TryGetValue(name, out var l)) return l;
            // Checks the local cache first, then the document table, and creates the layer only
            // when both miss, so each name maps to exactly one Layer.
            if (!doc.Layers.TryGetValue(name, out l)) { l = new Layer(name); doc.Layers.Add(l); }
            _layers[name] = l;
            return l;
        }

        /// <summary>
        /// A null or unknown style name returns null, and the caller then leaves the entity's
        /// default style in place.
        /// </summary>
        TextStyle? GetStyle(string? name) =>
            name is not null && _styles.TryGetValue(name, out var s) ? s : null;

        void BuildBlock(IrBlock b)
        {
            var rec = new BlockRecord(b.Name);
            rec.BlockEntity.BasePoint = AcadWriter.P(b.BasePoint);
            if (b.Description is not null) rec.BlockEntity.Comments = b.Description;
            doc.BlockRecords.Add(rec);
            _blocks[b.Name] = rec;

            // Block contents are converted with tagGroup false, so they never carry group extended
            // data.
            foreach (var e in b.Entities.Where(IrDrawable.Has))
                rec.Entities.Add(Convert(e, tagGroup: false));

            foreach (var a in b.Attributes)
            {
                // An attribute without a prompt uses its tag as the prompt.
                var ad = new AttributeDefinition
                {
                    Tag = a.Tag,
                    Prompt = a.Prompt ?? a.Tag,
                    Value = a.Default,
                    InsertPoint = AcadWriter.P(a.Position),
                    Height = a.Height,
                    Layer = GetLayer(a.Layer)
                };
                if (a.Invisible) ad.Flags |= AttributeFlags.Hidden;
                Align(ad, a.Align, a.Position);
                rec.Entities.Add(ad);
            }
        }

        Entity Convert(IrEntity e, bool tagGroup)
        {
            // Any IR entity type not listed here throws NotSupportedException and aborts the whole
            // build.
            Entity ent = e switch
            {
                IrPointEntity p => new global::ACadSharp.Entities.Point(AcadWriter.P(p.Location)),
                IrLine l => new Line(AcadWriter.P(l.Start), AcadWriter.P(l.End)),
                IrCircle c => new Circle { Center = AcadWriter.P(c.Center), Radius = c.Radius },
                IrArc a => new Arc
                {
                    Center = AcadWriter.P(a.Center), Radius = a.Radius,
                    StartAngle = AcadWriter.Rad(a.StartAngle), EndAngle = AcadWriter.Rad(a.EndAngle)
                },
                IrPolyline pl => ToLwPolyline(pl),
                IrText t => ToText(t),
                IrMText m => ToMText(m),
                IrInsert i => ToInsert(i),
                IrHatch h => ToHatch(h),
                _ => throw new NotSupportedException($"Entity '{e.GetType().Name}' chưa hỗ trợ.")
            };
            ent.Layer = GetLayer(e.Layer);
            // Color 0 becomes ByBlock and any other number is passed as a color index; a null
            // color keeps the entity's default.
            if (e.Color is { } color)
                ent.Color = color == 0 ? global::ACadSharp.Color.ByBlock : new global::ACadSharp.Color(color);

            // Keep params/source: stamp the group id on EVERY entity of the main space
            // (block contents are built without tagging).
            if (tagGroup && e.GroupId is { } gid)
            {
                // The app id is registered lazily, so documents without grouped entities get no
                // DALDAVO entry.
                _appId ??= EnsureAppId();
                // Every tagged entity carries the group id as its first string, so the reader can
                // find its group without the anchor data.
                var rec = new List<ExtendedDataRecord> { new ExtendedDataString(gid) };
                // Generator + chunked params/source land on the FIRST entity of the group only
                // (boundaries match the XRecord).
                if (_anchored.Add(gid))
                {
                    // If the id has no matching IrGroup, only the id is written, but the id still
                    // counts as anchored.
                    var g = ir.Groups.FirstOrDefault(x => x.Id == gid);
                    if (g is not null)
                    {
                        rec.Add(new ExtendedDataString(AcadWriter.XGenerator + g.GeneratorId));
                        // Example: 500 characters of params JSON become three strings, "P:" plus
                        // 240, 240 and 20 characters.
                        rec.AddRange(AcadWriter.Chunks(AcadWriter.ParamsJson(g), AcadWriter.XChunkSize)
                            .Select(c => new ExtendedDataString(AcadWriter.XParams + c)));
                        if (g.Source is { } src)
                            rec.AddRange(AcadWriter.Chunks(JsonSerializer.Serialize(src), AcadWriter.XChunkSize)
                                .Select(c => new ExtendedDataString(AcadWriter.XSource + c)));
                    }
                }
                ent.ExtendedData.Add(_appId, rec);
            }
            return ent;
        }

        AppId EnsureAppId()
        {
            if (!doc.AppIds.TryGetValue(AcadWriter.AppName, out var a))
            {
                a = new AppId(AcadWriter.AppName);
                doc.AppIds.Add(a);
            }
            return a;
        }

        /// <summary>One XRecord per group in the well-known DICTIONARY "DALDAVO_GROUPS":
        /// generator under code 1, params/source chunked under codes 300/302 (must stay in sync with reader).</summary>
        void WriteGroups()
        {
            // A document without groups gets no DALDAVO_GROUPS dictionary.
            if (ir.Groups.Count == 0) return;
            var groups = new CadDictionary(AcadWriter.GroupsDictionary);
            doc.RootDictionary.Add(groups);
            foreach (var g in ir.Groups)
            {
                // Chunk boundaries equal those of the first entity's record.
                var xr = new XRecord(g.Id);
                // The reader must join the code 300 entries (and the 302 entries) in order to
                // rebuild the JSON; each one holds at most 250 characters.
                xr.CreateEntry(AcadWriter.CodeGeneratorId, g.GeneratorId);
                foreach (var c in AcadWriter.Chunks(AcadWriter.ParamsJson(g), AcadWriter.ChunkSize))
                    xr.CreateEntry(AcadWriter.CodeParamsChunk, c);
                if (g.Source is { } src)
                    foreach (var c in AcadWriter.Chunks(JsonSerializer.Serialize(src), AcadWriter.ChunkSize))
                        xr.CreateEntry(AcadWriter.CodeSourceChunk, c);
                groups.Add(xr);
            }
        }


        static LwPolyline ToLwPolyline(IrPolyline pl)
        {
            // Only X, Y and bulge are kept per vertex, and Elevation supplies the shared Z.
            var lw = new LwPolyline { Elevation = pl.Elevation, IsClosed = pl.Closed };
            foreach (var v in pl.Vertices)
                lw.Vertices.Add(new LwPolyline.Vertex(new CSMath.XY(v.X, v.Y)) { Bulge = v.Bulge });
            return lw;
        }

        TextEntity ToText(IrText t)
        {
            var text = new TextEntity
            {
                Value = t.Value,
                InsertPoint = AcadWriter.P(t.Position),
                Height = t.Height,
                Rotation = AcadWriter.Rad(t.Rotation)
            };
            if (GetStyle(t.Style) is { } s) text.Style = s;
            Align(text, t.Align, t.Position);
            return text;
        }

        static void Align(TextEntity text, IrTextAlign align, IrPoint3 position)
        {
            // Left alignment sets no alignment point, so the insert point alone places the text.
            if (align == IrTextAlign.Left) return;
            // Right maps to Right and every other non-left value maps to Center; only MiddleCenter
            // also sets vertical Middle. The alignment point reuses the IR position.
            text.HorizontalAlignment = align == IrTextAlign.Right
                ? TextHorizontalAlignment.Right : TextHorizontalAlignment.Center;
            if (align == IrTextAlign.MiddleCenter)
                text.VerticalAlignment = TextVerticalAlignmentType.Middle;
            text.AlignmentPoint = AcadWriter.P(position);
        }

        MText ToMText(IrMText m)
        {
            var mt = new MText
            {
                Value = string.Join("\\P", m.Lines),
                InsertPoint = AcadWriter.P(m.Position),
                Height = m.Height,
                RectangleWidth = m.Width,
                AlignmentPoint = new CSMath.XYZ(Math.Cos(AcadWriter.Rad(m.Rotation)), Math.Sin(AcadWriter.Rad(m.Rotation)), 0),
                AttachmentPoint = (AttachmentPointType)((int)m.Attachment + 1)
            };
            if (GetStyle(m.Style) is { } s) mt.Style = s;
            return mt;
        }

        Insert ToInsert(IrInsert i)
        {
            // An insert that names a block missing from ir.Blocks throws InvalidDataException.
            if (!_blocks.TryGetValue(i.Block, out var rec))
                throw new InvalidDataException($"Insert tham chiếu block '{i.Block}' không có trong IR.");
            var ins = new Insert(rec)
            {
                InsertPoint = AcadWriter.P(i.Position),
                XScale = i.ScaleX, YScale = i.ScaleY,
                Rotation = AcadWriter.Rad(i.Rotation)
            };
            // Attribute values ride on the Insert; without given values the template defaults stay.
            if (i.Attributes is { Count: > 0 } values)
                foreach (var a in ins.Attributes)
                    if (values.TryGetValue(a.Tag, out var v)) a.Value = v;
            return ins;
        }

        static Hatch ToHatch(IrHatch h)
        {
            // "SOLID" in any case selects a solid fill, and every other name goes to
            // HatchPatterns.Create.
            bool solid = h.Pattern.Equals("SOLID", StringComparison.OrdinalIgnoreCase);
            var hatch = new Hatch
            {
                IsSolid = solid,
                Pattern = solid ? HatchPattern.Solid : HatchPatterns.Create(h.Pattern, h.Scale, h.Angle),
                PatternScale = h.Scale,
                PatternAngle = AcadWriter.Rad(h.Angle)
            };
            // Loops that fail IsValid are skipped, so a hatch whose loops are all invalid ends up
            // with no boundary paths.
            foreach (var loop in h.Loops.Where(l => l.IsValid))
            {
                var path = new Hatch.BoundaryPath();
                path.Edges.Add(new Hatch.BoundaryPath.Polyline(
                    loop.Vertices.Select(v => new CSMath.XYZ(v.X, v.Y, v.Bulge)), true));
                hatch.Paths.Add(path);
            }
            return hatch;
        }
    }
}

static class HatchPatterns
{
    public static HatchPattern Create(string name, double scale, double angleDeg)
    {
        var p = new HatchPattern(name.ToUpperInvariant());
        // (inclination, spacing) of the standard pat lines; good enough for geometric hatching.
        var families = name.ToUpperInvariant() switch
        {
            "NET" => new[] { (0.0, 3.175), (90.0, 3.175) },
            "LINE" => new[] { (0.0, 3.175) },
            _ => new[] { (45.0, 3.175) }
        };
        // NET yields two line families and LINE yields one. Any other name falls back to a single
        // 45° family.
        foreach (var (incDeg, spacing) in families)
        {
            // Example: the default 45° family with angleDeg 30 and scale 2 gives a 75° line, a
            // spacing of 6.35, and an offset of about (-6.13, 1.64), which points perpendicular to
            // the line direction.
            double inc = (incDeg + angleDeg) * Math.PI / 180.0;
            double s = spacing * scale;
            p.Lines.Add(new HatchPattern.Line
            {
                Angle = inc,
                BasePoint = new CSMath.XY(0, 0),
                Offset = new CSMath.XY(-Math.Sin(inc) * s, Math.Cos(inc) * s)
            });
        }
        return p;
    }
}
