/*
 * On Awake, removes FrostHelper CustomZipMover entities from one half of the room, choosing the
 * half by a session flag.
 */
using System;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LORRITIA.ColdCode;

[CustomEntity("LORRITIA/Cold/CustomZipRemover")]
public class CustomZipRemover : Entity
{
    /// <summary>
    /// Static, so every instance uses the flag from the last constructor call.
    /// </summary>
    public static string Flag = "";

    private static readonly Type CustomZipMover = FakeAssembly.GetFakeEntryAssembly().GetType("FrostHelper.CustomZipMover");

    public CustomZipRemover(Vector2 position,string flag) : base(position) => Flag = flag;

    public CustomZipRemover(EntityData data, Vector2 offset, EntityID id)
        : this(data.Position + offset, data.Attr("flag",""))
    {
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        if (CustomZipMover == null)
            return;

        Level level = SceneAs<Level>();

        if(!String.IsNullOrEmpty(Flag))
        {

            // For Bounds.X = 100 and Width = 320, middle is 260. With the flag set, movers left of
            // 260 are removed; otherwise those right of it are. A mover at exactly 260 stays.
            int middle = level.Bounds.X + level.Bounds.Width / 2;
            bool flagSet = level.Session.GetFlag(Flag);

            foreach (var entity in Scene.Tracker.Entities[CustomZipMover])
            {
                    if(flagSet ? entity.X < middle : entity.X > middle)
                        entity.RemoveSelf();
            }
        }
    }
}
