/*
 * Checks the game's rules in-process without starting the program: block placement and commit
 * limits, ordered world deltas, world validation, message and roster parsing over Netcode buffers,
 * saves with backup recovery, jump sequence wrapping, rate limits and room admission. World builds
 * small worlds with sequential ids, Frame turns a writer callback into a reader, and Player makes
 * roster entries. Most tests give one good input and then a series of bad cases that must be
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lanvatix;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Lanvatix.Tests
{
    public class GameRulesTests
    {
        /// <summary>
        /// Gives the blocks ids 1..n in order, writing each id into the caller's array, and sets
        /// nextId to n + 1 so every id is below it; two blocks get ids 1 and 2 and nextId 3.
        /// </summary>
        static WorldData World(params BlockData[] blocks)
        {
            var world = new WorldData { nextId = blocks.Length + 1 };
            for (int i = 0; i < blocks.Length; i++) { blocks[i].id = i + 1; world.blocks.Add(blocks[i]); }
            return world;
        }

        [Fact]
        public void PlacementRulesRefuseBoundsReachOccupiedCellsAndTheLimit()
        {
            var world = World(new BlockData { x = 1, z = 1 });
            // From the origin, a free neighbouring cell can be placed.
            Assert.True(WorldRules.CanPlace(world, new BlockData { x = 2, z = 1 }, Vector3.zero, out _));
            // The player stands at x = 24 so reach is not the issue, leaving x = 25 refused for
            // bounds.
            Assert.False(WorldRules.CanPlace(world, new BlockData { x = 25 }, new Vector3(24, 0, 0), out var bounds));
            Assert.Contains("bounds", bounds);
            // (20, 0, 20) is inside bounds but too far from a player at the origin.
            Assert.False(WorldRules.CanPlace(world, new BlockData { x = 20, z = 20 }, Vector3.zero, out var reach));
            Assert.Contains("reach", reach);
            Assert.False(WorldRules.CanPlace(world, new BlockData { x = 1, z = 1 }, Vector3.zero, out var occupied));
            Assert.Contains("occupied", occupied);
            // A NaN player position is refused even though the cell is free and in bounds.
            Assert.False(WorldRules.CanPlace(world, new BlockData { x = 2 }, new Vector3(float.NaN, 0, 0), out _));
            var full = new WorldData();
            // Fills MaxBlocks distinct cells of layer 0, 49 per row starting at z = -24; the new
            // block at y 5 with the player at y 5 is free and in reach, so only the count limit
            // can refuse it, and its reason must name 768.
            for (int i = 0; i < WorldRules.MaxBlocks; i++) full.blocks.Add(new BlockData { id = i + 1, x = i % 49 - 24, z = i / 49 - 24 });
            Assert.False(WorldRules.CanPlace(full, new BlockData { x = 0, y = 5 }, Vector3.up * 5, out var limit));
            Assert.Contains("768", limit);
        }

        [Fact]
        public void CommitLimitsStopRevisionsAndNewIdsButNotRemovals()
        {
            // A world at revision int.MaxValue cannot commit even without a new id, as it has no
            // next revision.
            Assert.False(WorldRules.CanCommit(new WorldData { revision = int.MaxValue }, false, out _));
            var exhausted = new WorldData { nextId = WorldRules.MaxNextId };
            // At MaxNextId adding a block is refused with an "ID limit" reason, while a commit
            // that allocates no id still goes through.
            Assert.False(WorldRules.CanCommit(exhausted, true, out var reason));
            Assert.Contains("ID limit", reason);
            Assert.True(WorldRules.CanCommit(exhausted, false, out _));
        }

        [Fact]
        public void DeltasApplyOnlyInSequenceWithFreshIds()
        {
            var world = World(new BlockData { x = 1 });
            // Fits revision 0, adds block id 2 and moves nextId from 2 to 3.
            var add = new WorldDelta { baseRevision = 0, revision = 1, nextId = 3, hasAdded = true, added = new BlockData { id = 2, x = 2 } };
            Assert.True(WorldRules.ApplyDelta(world, add));
            Assert.Equal(2, world.blocks.Count);
            // The world is now at revision 1, so the same delta no longer fits.
            Assert.False(WorldRules.ApplyDelta(world, add), "a stale delta must be refused");
            // Base 1 fits, but x = 2 is already held by block 2.
            Assert.False(WorldRules.ApplyDelta(world, new WorldDelta { baseRevision = 1, revision = 2, nextId = 4, hasAdded = true, added = new BlockData { id = 3, x = 2 } }), "occupied cell");
            Assert.False(WorldRules.ApplyDelta(world, new WorldDelta { baseRevision = 1, revision = 2, nextId = 3, removedId = 9 }), "unknown removal");
            // A removal must leave nextId at 3, so 4 is refused while 3 passes.
            Assert.False(WorldRules.ApplyDelta(world, new WorldDelta { baseRevision = 1, revision = 2, nextId = 4, removedId = 1 }), "a removal allocates no id");
            Assert.True(WorldRules.ApplyDelta(world, new WorldDelta { baseRevision = 1, revision = 2, nextId = 3, removedId = 1 }));
            // Re-adding block 1 at its old cell keeps nextId 3 since id 1 is already below it; the
            // revision ends at 3.
            Assert.True(WorldRules.ApplyDelta(world, new WorldDelta { baseRevision = 2, revision = 3, nextId = 3, hasAdded = true, added = new BlockData { id = 1, x = 1 } }), "restore keeps its id");
            Assert.Equal(3, world.revision);
        }

        [Fact]
        public void WorldValidationRefusesDuplicatesAndForeignIds()
        {
            Assert.True(WorldRules.Validate(World(new BlockData { x = 1 }, new BlockData { x = 2 }), out _));
            // Two blocks on one cell fail, as do two blocks sharing id 1, a nextId of 1 that is
            // not above the highest id, and template 3.
            Assert.False(WorldRules.Validate(World(new BlockData { x = 1 }, new BlockData { x = 1 }), out _));
            var duplicate = World(new BlockData { x = 1 }, new BlockData { x = 2 }); duplicate.blocks[1].id = 1;
            Assert.False(WorldRules.Validate(duplicate, out _));
            var ahead = World(new BlockData { x = 1 }); ahead.nextId = 1;
            Assert.False(WorldRules.Validate(ahead, out _));
            Assert.False(WorldRules.Validate(new WorldData { template = 3 }, out _));
        }

        [Fact]
        public void CommandParsingRejectsMalformedMessages()
        {
            var place = MessageCodec.Parse<BuildCommand>("{\"action\":\"place\",\"block\":{\"x\":3,\"y\":0,\"z\":-2,\"kind\":1,\"color\":2,\"rotation\":0}}");
            Assert.Equal(3, place.block.x);
            // Each is refused: empty object, array, place without block, fractional or zero id,
            // the action "load", trailing text, a repeated key, and x = 99 outside bounds.
            foreach (var bad in new[] { "{}", "[]", "{\"action\":\"place\"}", "{\"action\":\"delete\",\"id\":1.5}", "{\"action\":\"delete\",\"id\":0}", "{\"action\":\"load\"}",
                "{\"action\":\"respawn\"} {}", "{\"action\":\"respawn\",\"action\":\"undo\"}", "{\"action\":\"place\",\"block\":{\"x\":99,\"y\":0,\"z\":0,\"kind\":0,\"color\":0,\"rotation\":0}}" })
                Assert.Null(MessageCodec.Parse<BuildCommand>(bad));
            // Input is refused for missing fields, x NaN, yaw 1e100 or a negative jumpSequence,
            // while 7 parses as an unsigned value.
            foreach (var bad in new[] { "{\"jump\":true}", "{\"x\":NaN,\"z\":0,\"yaw\":0,\"jump\":false,\"sprint\":false}", "{\"x\":0,\"z\":0,\"yaw\":1e100,\"jump\":false,\"sprint\":false}",
                "{\"x\":0,\"z\":0,\"yaw\":0,\"jump\":false,\"sprint\":false,\"jumpSequence\":-1}" })
                Assert.Null(MessageCodec.Parse<InputCommand>(bad));
            Assert.Equal(7u, MessageCodec.Parse<InputCommand>("{\"x\":0,\"z\":1,\"yaw\":0,\"jump\":false,\"sprint\":true,\"jumpSequence\":7}").jumpSequence);
            // Profile colour 8 and chat text of 121 characters are refused.
            Assert.Null(MessageCodec.Parse<ProfileCommand>("{\"name\":\"A\",\"color\":8}"));
            Assert.Null(MessageCodec.Parse<ChatLine>("{\"text\":\"" + new string('a', 121) + "\"}"));
            Assert.Null(MessageCodec.Parse<WorldDelta>("{\"baseRevision\":0,\"revision\":2,\"nextId\":1,\"removedId\":1,\"hasAdded\":false}"));
        }

        /// <summary>
        /// Writes into a 4096-byte temporary writer and builds the reader before the using disposes
        /// the writer; Netcode's reader built from a writer this way copies its bytes.
        /// </summary>
        static FastBufferReader Frame(Action<FastBufferWriter> write)
        {
            using var writer = new FastBufferWriter(4096, Allocator.Temp);
            write(writer);
            return new FastBufferReader(writer, Allocator.Temp);
        }

        [Fact]
        public void FramedReadsRefuseBadLengthsAndTrailingBytes()
        {
            // WriteValueSafe with oneByteChars false frames the string as its length then its
            // characters; reading within a 2048 limit gives back "hi".
            Assert.Equal("hi", MessageCodec.Read<ChatLine>(Frame(w => w.WriteValueSafe("{\"text\":\"hi\"}", false)), 2048).text);
            // One extra byte after the frame makes the read fail.
            Assert.Null(MessageCodec.Read<ChatLine>(Frame(w => { w.WriteValueSafe("{\"text\":\"hi\"}", false); w.WriteValueSafe((byte)1); }), 2048));
            // A length with no body fails for 1, 2048 and uint.MaxValue.
            foreach (uint length in new uint[] { 1, 2048, uint.MaxValue })
                Assert.Null(MessageCodec.Read<ChatLine>(Frame(w => w.WriteValueSafe(length)), 2048));
            // Text of 1200 characters fails under the same 2048 limit.
            Assert.Null(MessageCodec.Read<ChatLine>(Frame(w => w.WriteValueSafe("{\"text\":\"" + new string('a', 1200) + "\"}", false)), 2048));
        }

        static PlayerData Player(ulong id, int color = 1) => new PlayerData { id = id, name = "P" + id, position = new Vector3(1, 2, 3), yaw = 90, color = color, coins = 20, checkpoint = 2 };

        [Fact]
        public void RosterRoundTripsAndRefusesInvalidRosters()
        {
            // Two players written and read back keep position and name.
            var roster = RosterCodec.Read(Frame(w => RosterCodec.Write(w, new List<PlayerData> { Player(1), Player(2) })));
            Assert.Equal(2, roster.players.Count);
            Assert.Equal(new Vector3(1, 2, 3), roster.players[1].position);
            Assert.Equal("P2", roster.players[1].name);
            // Refused: a duplicate id, colour 9, a trailing byte, and a bare count byte of 17.
            Assert.Null(RosterCodec.Read(Frame(w => RosterCodec.Write(w, new List<PlayerData> { Player(1), Player(1) }))));
            Assert.Null(RosterCodec.Read(Frame(w => RosterCodec.Write(w, new List<PlayerData> { Player(1, 9) }))));
            Assert.Null(RosterCodec.Read(Frame(w => { RosterCodec.Write(w, new List<PlayerData> { Player(1) }); w.WriteValueSafe((byte)0); })));
            Assert.Null(RosterCodec.Read(Frame(w => w.WriteValueSafe((byte)17))));
            var crowd = new List<PlayerData>();
            for (ulong i = 0; i < 17; i++) crowd.Add(Player(i));
            // Writing 17 players throws from Write instead of producing a frame.
            Assert.Throws<ArgumentOutOfRangeException>(() => Frame(w => RosterCodec.Write(w, crowd)));
        }

        [Fact]
        public void SavesKeepABackupAndRecoverFromBackupOrInterruptedSave()
        {
            // Works in its own temporary folder, deleted at the end.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var path = Path.Combine(folder, "world-0.json");
            WorldStore.Save(path, World(new BlockData { x = 1 }));
            // The second save keeps the first as ".bak", which alone holds one block.
            WorldStore.Save(path, World(new BlockData { x = 1 }, new BlockData { x = 2 }));
            Assert.Single(WorldStore.LoadRecovering(path + ".bak", 0, out _).blocks);
            // With truncated JSON in the main save, LoadRecovering falls back to the backup, says
            // so in its notice, rewrites the main save with that one block and keeps the bad file
            // under a ".corrupt-" name.
            File.WriteAllText(path, "{\"schema\":1,");
            var recovered = WorldStore.LoadRecovering(path, 0, out var notice);
            Assert.Single(recovered.blocks);
            Assert.Contains("backup", notice);
            Assert.Single(WorldStore.Load(path).blocks);
            Assert.Single(Directory.GetFiles(folder, "world-0.json.corrupt-*"));
            // Loading world-0 while expecting template 1, or saving a template-1 world there,
            // throws.
            Assert.Throws<InvalidDataException>(() => WorldStore.LoadRecovering(path, 1, out _));
            Assert.Throws<InvalidDataException>(() => WorldStore.Save(path, new WorldData { template = 1 }));

            var interrupted = Path.Combine(folder, "world-2.json");
            // A ".tmp" left beside world-2 stands for a save cut off midway: a new Save is
            // refused, while LoadRecovering takes the ".tmp" and reports an interrupted save.
            WorldStore.Save(interrupted + ".tmp", new WorldData { template = 2 });
            Assert.Throws<InvalidDataException>(() => WorldStore.Save(interrupted, new WorldData { template = 2 }));
            WorldStore.LoadRecovering(interrupted, 2, out var resumed);
            Assert.Contains("interrupted save", resumed);
            // When both the main and ".tmp" files hold unusable JSON, recovery throws.
            File.WriteAllText(interrupted, "[]"); File.WriteAllText(interrupted + ".tmp", "{}");
            Assert.Throws<InvalidDataException>(() => WorldStore.LoadRecovering(interrupted, 2, out _));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void JumpSequencesWrapAndOnlyNewerPressesCount()
        {
            // Next skips 0 when wrapping, so uint.MaxValue is followed by 1.
            Assert.Equal(1u, JumpSequence.Next(uint.MaxValue));
            // 1 is newer than uint.MaxValue across the wrap; an equal value, 0, or an older value
            // is not.
            Assert.True(JumpSequence.IsNewer(1, uint.MaxValue));
            Assert.False(JumpSequence.IsNewer(5, 5));
            Assert.False(JumpSequence.IsNewer(0, 5));
            Assert.False(JumpSequence.IsNewer(4, 5));
        }

        [Fact]
        public void BudgetsAndGatesThrottleFloods()
        {
            var budget = new MessageBudget();
            int allowed = 0;
            // Of 200 messages at time 10, 120 pass; at 10.02 one more passes, so the budget has
            // refilled within 20 ms, and a NaN time is refused.
            for (int i = 0; i < 200; i++) if (budget.Allow(10)) allowed++;
            Assert.Equal(120, allowed);
            Assert.True(budget.Allow(10.02));
            Assert.False(budget.Allow(double.NaN));
            // A gate of 1 opens at 5, stays shut at 5.5, opens at 6 a full second later, and after
            // Reset opens at 6.1 at once.
            var gate = new RateGate(1);
            Assert.True(gate.Allow(5));
            Assert.False(gate.Allow(5.5));
            Assert.True(gate.Allow(6));
            gate.Reset();
            Assert.True(gate.Allow(6.1));
        }

        [Fact]
        public void AdmissionHoldsSixteenSeatsIncludingPendingOnes()
        {
            var admission = new RoomAdmission();
            // With 12 seats already taken, ids 1 to 4 fill sixteen; id 5 is refused, reserving id
            // 4 again succeeds without a new seat, and releasing 4 lets 5 in, while a negative
            // count is refused.
            for (ulong id = 1; id <= 4; id++) Assert.True(admission.Reserve(id, 12));
            Assert.False(admission.Reserve(5, 12));
            Assert.True(admission.Reserve(4, 12));
            admission.Release(4);
            Assert.True(admission.Reserve(5, 12));
            Assert.False(admission.Reserve(6, -1));
            // Every slot's spawn offset must differ; the HashSet compares with the exact Equals,
            // not the approximate ==.
            var spawns = new HashSet<Vector3>();
            for (int slot = 0; slot < RoomAdmission.Capacity; slot++) spawns.Add(RoomAdmission.SpawnOffset(slot));
            Assert.Equal(RoomAdmission.Capacity, spawns.Count);
        }
    }
}
