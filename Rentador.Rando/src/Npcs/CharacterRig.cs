/*
 * Defines two fixed skeleton layouts as static records, Npc and Player. Each layout pairs a Map of
 * fifteen part rows with named object indices for the pelvis, the neck and three joints on each
 * limb. Each Map row gives a parent object index, a motion index and an optional link to the next
 * part. The two tables have the same shape and differ only in object count and limb indices.
 */
namespace Rentador.Rando.Npcs
{
    /// <summary>
    /// In both rigs each Map row's PartId equals its array position, 0 to 14. ParentRelation links
    /// a row to the next row of the same limb, and a null ends each three-row chain. Joint fields
    /// are object indices and stay below Objects.
    /// </summary>
    public sealed record CharacterRig(
        int Objects,
        (int PartId, int ParentObjectId, int ObjectMotionIndex, (int ChildPartId, int ChildObjectId)? ParentRelation)[] Map,
        int Pelvis,
        int Neck,
        int RightShoulder,
        int RightElbow,
        int RightWrist,
        int LeftShoulder,
        int LeftElbow,
        int LeftWrist,
        int RightHip,
        int RightKnee,
        int RightAnkle,
        int LeftHip,
        int LeftKnee,
        int LeftAnkle)
    {
        /// <summary>
        /// Rows 2–4 and 5–7 follow the right and left legs through the hip, knee and ankle indices,
        /// and rows 9–11 and 12–14 follow the right and left arms. Each ChildObjectId equals the
        /// next row's ObjectMotionIndex: row 9's link (10, 13) matches row 10's motion index 13. In
        /// the last row of each arm, ParentObjectId stays at the elbow while ObjectMotionIndex
        /// moves to the wrist, as in row 11 (13, 14). Row 0's motion index equals Pelvis and row
        /// 8's equals Neck.
        /// </summary>
        public static readonly CharacterRig Npc = new(
            Objects: 27,
            Map: [(0, 3, 1, null),
                  (1, 1, 1, null),
                  (2, 19, 19, (3, 20)),
                  (3, 20, 20, (4, 21)),
                  (4, 21, 21, null),
                  (5, 23, 23, (6, 24)),
                  (6, 24, 24, (7, 25)),
                  (7, 25, 25, null),
                  (8, 5, 4, null),
                  (9, 12, 12, (10, 13)),
                  (10, 13, 13, (11, 14)),
                  (11, 13, 14, null),
                  (12, 16, 16, (13, 17)),
                  (13, 17, 17, (14, 18)),
                  (14, 17, 18, null)],
            Pelvis: 1,
            Neck: 4,
            RightShoulder: 12,
            RightElbow: 13,
            RightWrist: 14,
            LeftShoulder: 16,
            LeftElbow: 17,
            LeftWrist: 18,
            RightHip: 19,
            RightKnee: 20,
            RightAnkle: 21,
            LeftHip: 23,
            LeftKnee: 24,
            LeftAnkle: 25);

        /// <summary>
        /// Five fewer objects than Npc, and every arm and leg index is five lower: RightShoulder 12
        /// becomes 7 and LeftAnkle 25 becomes 20. Pelvis, Neck and rows 0, 1 and 8 keep Npc's
        /// values.
        /// </summary>
        public static readonly CharacterRig Player = new(
            Objects: 22,
            Map: [(0, 3, 1, null),
                  (1, 1, 1, null),
                  (2, 14, 14, (3, 15)),
                  (3, 15, 15, (4, 16)),
                  (4, 16, 16, null),
                  (5, 18, 18, (6, 19)),
                  (6, 19, 19, (7, 20)),
                  (7, 20, 20, null),
                  (8, 5, 4, null),
                  (9, 7, 7, (10, 8)),
                  (10, 8, 8, (11, 9)),
                  (11, 8, 9, null),
                  (12, 11, 11, (13, 12)),
                  (13, 12, 12, (14, 13)),
                  (14, 12, 13, null)],
            Pelvis: 1,
            Neck: 4,
            RightShoulder: 7,
            RightElbow: 8,
            RightWrist: 9,
            LeftShoulder: 11,
            LeftElbow: 12,
            LeftWrist: 13,
            RightHip: 14,
            RightKnee: 15,
            RightAnkle: 16,
            LeftHip: 18,
            LeftKnee: 19,
            LeftAnkle: 20);
    }
}
