/*
 * Loads the mod, builds a level (area from args[0], flags from args[2..]) holding a player, zip
 * movers at x 10, 160 and 300 and a zip remover keyed to the flag in args[1], runs one player
 * update, unloads and prints the results.
 */
#:project ../src/ColdCode.csproj
#:property PublishAot=false
using Celeste;
using Celeste.Mod;
using Celeste.Mod.LORRITIA.ColdCode;
using FrostHelper;
using Microsoft.Xna.Framework;

ColdCodeModule module = new();
module.Load();
Level level = new(new Session(new AreaKey(args[0]), [.. args[2..]]));
Player player = new(Vector2.Zero);
level.Add(player, new CustomZipMover(new(10, 0)), new CustomZipMover(new(160, 0)), new CustomZipMover(new(300, 0)),
    new CustomZipRemover(new EntityData { ["flag"] = args[1] }, Vector2.Zero, new EntityID()));
player.NormalUpdate();
module.Unload();
Console.WriteLine($"ducking: {player.Ducking}, scale: {player.Sprite.Scale}, zip movers at x: {string.Join(", ", level.Entities.OfType<CustomZipMover>().Select(mover => mover.X))}");
