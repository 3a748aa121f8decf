/*
 * Rebuilds a PLD character as an NjModel shaped like a given skeleton, together with TIM2 texture
 * pages. Convert scales the PLD to the skeleton's neck-to-ankle height and uses Fit to move the
 * rig objects onto the PLD's joints. Each mapped mesh part is then rotated by Turn, scaled and
 * offset, and written as strips on its rig object. KeyOf collects texture keys while the strips
 * are built, so the page loop has to run after the mesh loop. PageTexture expands each key into a
 * 256x256 paletted picture.
 */
using System.Numerics;
using Rentador.Formats.Models;

namespace Rentador.Rando.Npcs;

public static class CharacterConverter
{
    public const int SkeletonObjects = 27;
    /// <summary>
    /// The first page gets this global index, and page i gets this value plus i.
    /// </summary>
    public const uint FirstGlobalIndex = 0x03A00000;

    public static ConvertedCharacter Convert(Pld pld, NjModel skeleton, Tim2Picture template,
        uint globalIndex = FirstGlobalIndex, CharacterRig rig = null!)
    {
        // A null rig falls back to the NPC rig.
        rig ??= CharacterRig.Npc;
        if (skeleton.Objects.Count != rig.Objects)
            throw new ArgumentException($"The target has {skeleton.Objects.Count} objects, not the skeleton's {rig.Objects}.", nameof(skeleton));
        // The fixed joint and part numbers used below run from 0 to 14, so 15 of each are
        // required.
        if (pld.Armature.Count < 15 || pld.Mesh.Parts.Count < 15)
            throw new InvalidDataException($"The PLD has {pld.Armature.Count} joints and {pld.Mesh.Parts.Count} parts, not RE2's 15.");

        // These rest positions are still in PLD space, and ToCv converts them wherever they are
        // compared with rig positions.
        Vector3[] restPld = pld.Armature.RestPositions();
        Vector3[] bindRig = skeleton.BindPositions();

        // Scale the PLD model to the skeleton's stature, measured from the neck down to the ankles.
        float scale = Stature(bindRig, rig.Neck, rig.RightAnkle, rig.LeftAnkle)
                    / Stature(restPld.Select(ToCv).ToArray(), neck: 8, rightAnkle: 4, leftAnkle: 7);

        // Place each rig object where the PLD's joints put it, keeping the feet on the skeleton's floor.
        Vector3[] target = Fit(skeleton, bindRig, restPld, scale, rig);

        // Root objects have parent -1.
        int[] parents = skeleton.Parents();
        var map = rig.Map;

        // Turn each part from its rest direction onto the fitted bone. Parts without a bone
        // keep the identity.
        var turn = new Dictionary<int, Quaternion>();
        // Each map entry names a PLD part, the rig object it sits on, a child object and an
        // optional bone (t, tc). The part is turned so that its rest direction from part to joint
        // t matches the fitted direction from obj to tc.
        foreach (var (part, obj, _, bone) in map)
            turn[part] = bone is var (t, tc) ? Turn(Vector3.Normalize(ToCv(restPld[t] - restPld[part])), Vector3.Normalize(target[tc] - target[obj])) : Quaternion.Identity;
        // Hands copy their wrist's turn, so the map must contain parts 10 and 13, or this lookup
        // throws.
        foreach (var (hand, wrist) in HandOf)
            turn[hand] = turn[wrist];

        var tim = pld.Texture;
        var keys = new List<(int page, int clut)>();

        // Only the first chunk model is searched; its first material chunk opens every converted
        // object's polygon list, and a default material is used if none is found.
        NjPolyChunk prototype = skeleton.Objects.Select(o => o.Model).OfType<NjChunkModel>().FirstOrDefault()
                                    ?.Polygons?.FirstOrDefault(c => c.Kind == NjPolyKind.Material)
                                ?? NjPolyChunk.Material(0xFF7F_7F7F, 0xFF7F_7F7F, 0x25);
        // Only the first chunk model's answer counts; if it has no strip, 0x02 is used.
        byte skeletonWinding = skeleton.Objects.Select(o => o.Model).OfType<NjChunkModel>()
                                   .Select(m => m.Polygons?.FirstOrDefault(c => c.Kind == NjPolyKind.Strip)?.HeadBits)
                                   .FirstOrDefault() ?? 0x02;

        var converted = new NjModel { Status = skeleton.Status, Textures = [] };

        // Objects are copied in skeleton order so indices match target and parents; each position
        // is stored relative to its parent.
        foreach (var (o, i) in skeleton.Objects.Select((o, i) => (o, i)))
            converted.Objects.Add(new NjObject
            {
                EvalFlags = o.EvalFlags,
                Position = parents[i] == -1 ? target[i] : target[i] - target[parents[i]],
                Angle = o.Angle, Child = o.Child, Sibling = o.Sibling,
            });

        // All parts mapped onto the same object share one vertex list and one set of bands.
        foreach (var group in map.GroupBy(m => m.ParentObjectId))
        {
            int obj = group.Key;
            var vertices = new List<(Vector3 position, Vector3 normal)>();
            var bands = new SortedDictionary<int, List<NjStrip>>();
            foreach (var (part, _, child, _) in group)
            {
                var source = pld.Mesh.Parts[part];
                var turnPart = turn[part];
                // Part 0 hangs from the pelvis, offset by the scaled rest gap between joints 0 and
                // 1; other parts sit at their child object. Subtracting the object's position
                // makes the offset local.
                var offset = (part == 0 ? target[rig.Pelvis] + ToCv(restPld[0] - restPld[1]) * scale : target[child])
                           - target[obj];
                // This index is rebuilt for each part, so repeated (position, normal) pairs reuse
                // a vertex only within a single part.
                var index = new Dictionary<(int, int), int>();

                int Vertex(int v, int n)
                {
                    if (!index.TryGetValue((v, n), out int id))
                    {
                        // A missing normal index falls back to UnitY, and so does a normal that
                        // turns out zero.
                        var normal = Vector3.Transform(ToCv(n < source.Normals.Length ? source.Normals[n] : Vector3.UnitY), turnPart);
                        vertices.Add((offset + Vector3.Transform(ToCv(source.Positions[v]) * scale, turnPart),
                                      normal == Vector3.Zero ? Vector3.UnitY : Vector3.Normalize(normal)));
                        index[(v, n)] = id = vertices.Count - 1;
                    }
                    return id;
                }

                foreach (var polygon in source.Polygons)
                {
                    int band = KeyOf(polygon);
                    // Each polygon needs at least three corners, because the winding test reads
                    // corners 0 to 2.
                    var corners = polygon.Vertices.Select((v, k) => Vertex(v, polygon.Normals[k])).ToArray();
                    // UVs are scaled by 4 into shorts, so U = 63 becomes 252.
                    var strip = corners.Select((c, k) => new NjStripVertex((ushort)c,
                        (short)(polygon.Uvs[k].U * 4), (short)(polygon.Uvs[k].V * 4))).ToList();

                    var a = vertices[corners[0]];
                    var b = vertices[corners[1]];
                    var d = vertices[corners[2]];

                    // The strip is marked reversed when its face normal points away from the sum
                    // of its corner normals.
                    bool reversed = Vector3.Dot(Vector3.Cross(b.position - a.position, d.position - a.position),
                                                a.normal + b.normal + d.normal) < 0;

                    // The sorted dictionary writes the bands in texture-key order.
                    if (!bands.TryGetValue(band, out var into)) bands[band] = into = [];
                    into.Add(new NjStrip(reversed, strip));
                }
            }

            // Objects that get no polygons keep no model and keep their original flags, hide flag
            // included.
            if (bands.Count == 0) continue;

            var polygons = new List<NjPolyChunk> { prototype };
            foreach (var (attributes, strips) in bands)
            {
                // Each band is written as a texture chunk followed by the strips that use it.
                polygons.Add(NjPolyChunk.Texture(attributes, 0x34, 0x01));
                polygons.Add(NjStrip.Write(NjPolyChunk.StripUvhType, skeletonWinding, strips));
            }

            // The bounding-box centre and the farthest vertex give the bounds; the radius never
            // drops below 0.01.
            var min = vertices.Select(v => v.position).Aggregate(Vector3.Min);
            var max = vertices.Select(v => v.position).Aggregate(Vector3.Max);
            var center = (min + max) / 2;

            var model = converted.Objects[obj];
            model.Model = new NjChunkModel
            {
                Vertices = [NjVertexChunk.Ps2(vertices, 0)],
                Polygons = polygons,
                Center = center,
                Radius = Math.Max(0.01f, vertices.Max(v => Vector3.Distance(v.position, center))),
            };
            // Clearing the hide flag makes a mesh-carrying object visible.
            model.EvalFlags &= ~NjObject.EvalHide;
        }

        var pages = new List<Tim2Picture>();
        for (int i = 0; i < keys.Count; i++)
        {
            // Texture names follow key order (bio00, bio01, …), matching the band numbers written
            // above.
            converted.Textures.Add($"bio{i:00}");
            pages.Add(PageTexture(tim, keys[i].page, keys[i].clut, template, globalIndex + (uint)i));
        }

        return new ConvertedCharacter(
            new ModelPage { Blocks = { ModelPageBlock.FromModel(converted) } },
            TextureEntry.FromPictures(pages));

        int KeyOf(Md1Polygon p)
        {
            // The page pairs with a CLUT of the same number, clamped to the last one; page 3 with
            // 2 CLUTs uses CLUT 1.
            var key = (p.Page, Math.Min(p.Page, tim.Cluts.Length - 1));
            int i = keys.IndexOf(key);
            if (i < 0) { keys.Add(key); i = keys.Count - 1; }
            return i;
        }
    }

    /// <summary>Fits each rig object onto its PLD joint. Moving an object carries its subtree
    /// along; limbs keep the skeleton's bone directions with the PLD's bone lengths, and the
    /// whole body is then lifted so the ankles stand where the skeleton's did.</summary>
    private static Vector3[] Fit(NjModel skeleton, Vector3[] target, Vector3[] rest, float scale, CharacterRig r)
    {
        // The fit works on a copy, so the bind positions stay available for bone directions and
        // for the floor.
        var p = (Vector3[])target.Clone();
        var parents = skeleton.Parents();
        // under[i] holds i and all of its descendants.
        int[][] under = Enumerable.Range(0, p.Length).Select(i => Enumerable.Range(0, p.Length).Where(j => Above(parents, i, j)).ToArray()).ToArray();
        // Aim shifts an object and its whole subtree by the same amount.
        void Aim(int obj, Vector3 to) { var by = to - p[obj]; foreach (int j in under[obj]) p[j] += by; }

        // Gives the scaled PLD offset of a joint from another joint, in skeleton space.
        Vector3 Rest(int part, int from) => ToCv(rest[part] - rest[from]) * scale;

        int pelvis = r.Pelvis;
        // The torso is placed before the limbs because Limb reads each parent's already fitted
        // position.
        Aim(r.Neck, p[pelvis] + Rest(8, 1));
        Aim(r.RightShoulder, p[pelvis] + Rest(9, 1));
        Aim(r.LeftShoulder, p[pelvis] + Rest(12, 1));
        // The direction comes from the bind pose and the length from the PLD.
        void Limb(int obj, int parentObj, int part, int parentPart)
            => Aim(obj, p[parentObj] + Vector3.Normalize(target[obj] - target[parentObj]) * Vector3.Distance(rest[part], rest[parentPart]) * scale);

        Limb(r.RightElbow, r.RightShoulder, 10, 9);
        Limb(r.RightWrist, r.RightElbow, 11, 10);
        Limb(r.LeftElbow, r.LeftShoulder, 13, 12);
        Limb(r.LeftWrist, r.LeftElbow, 14, 13);
        Aim(r.RightHip, p[pelvis] + Rest(2, 1));
        Aim(r.LeftHip, p[pelvis] + Rest(5, 1));
        Limb(r.RightKnee, r.RightHip, 3, 2);
        Limb(r.RightAnkle, r.RightKnee, 4, 3);
        Limb(r.LeftKnee, r.LeftHip, 6, 5);
        Limb(r.LeftAnkle, r.LeftKnee, 7, 6);

        // The feet may be off the floor too, and are what the character stands on.
        float lift = (target[r.RightAnkle].Y + target[r.LeftAnkle].Y - p[r.RightAnkle].Y - p[r.LeftAnkle].Y) / 2;
        Aim(pelvis, p[pelvis] + new Vector3(0, lift, 0));
        return p;
    }

    /// <summary>
    /// Walks up from j through its parents, so this is also true when j equals obj.
    /// </summary>
    private static bool Above(int[] parents, int obj, int j)
    {
        for (; j != -1; j = parents[j])
            if (j == obj) return true;
        return false;
    }

    /// <summary>
    /// Copies a pageWidth-wide column of the TIM into 256x256, repeating the last column and row
    /// past the page edges; pixels past the image width become 0.
    /// </summary>
    private static Tim2Picture PageTexture(PsxTim tim, int page, int clut, Tim2Picture template, uint globalIndex)
    {
        int pageWidth = tim.PageWidth;
        var pixels = new byte[256 * 256];
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                int sx = page * pageWidth + Math.Min(x, pageWidth - 1);
                int sy = Math.Min(y, tim.Height - 1);
                pixels[y * 256 + x] = sx < tim.Width ? tim.Pixels[sy * tim.Width + sx] : (byte)0;
            }

        var palette = new uint[256];
        var source = tim.Cluts[clut];
        for (int i = 0; i < source.Length && i < 256; i++)
        {
            ushort color = source[i];
            // Each 5-bit channel is widened to 8 bits, so 31 gives 255 and 16 gives 131.
            uint r = ((uint)(color & 0x1F) * 255) / 31, g = ((uint)((color >> 5) & 0x1F) * 255) / 31, b = ((uint)((color >> 10) & 0x1F) * 255) / 31;
            // PSX colour 0 is the transparent one; TIM2 carries that in the alpha byte.
            palette[i] = color == 0 ? 0 : r | (g << 8) | (b << 16) | 0x8000_0000u;
        }

        return Tim2Picture.Create(template, globalIndex, 256, 256, pixels, palette);
    }

    // Converts PLD coordinates into the skeleton's space.
    private static Vector3 ToCv(Vector3 v) => new(-v.Z, -v.Y, -v.X);

    /// <summary>
    /// Neck height above the average of the two ankles.
    /// </summary>
    public static float Stature(Vector3[] p, int neck, int rightAnkle, int leftAnkle)
        => p[neck].Y - (p[rightAnkle].Y + p[leftAnkle].Y) / 2;

    private static Quaternion Turn(Vector3 from, Vector3 to)
    {
        float c = Vector3.Dot(from, to);
        // Near-parallel vectors need no turn, and near-opposite ones get a half turn about Z,
        // since their cross product is too small to normalize.
        if (c > 0.99999f) return Quaternion.Identity;
        if (c < -0.99999f) return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI);
        return Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(from, to)), MathF.Acos(c));
    }

    // The hands ride the wrist.
    private static readonly Dictionary<int, int> HandOf = new() { { 11, 10 }, { 14, 13 } };
}
