/*
 * Choices for existing-tag handling, tag height and tag rotation.
 */
namespace SELTELOR.RoomTag3D.Services;

public enum ExistingTagMode { Update, Skip, Replace }

public enum TagHeight { BelowSlab, AboveCeiling, MidRoom }

public enum TagRotation { Fixed, AlignToRoom }
