/*
 * Encodes and decodes the messages passed between a match worker process and its session over a
 * byte stream. WriteFrame wraps each message and ReadFrame unwraps it as a length-prefixed frame
 * tagged with a Kind. Each message has an Encode method that fills a private Writer and a Decode
 * method that walks a private Reader in exactly the same field order; nothing is tagged by name,
 * so both halves must change together. The Reader bounds every string, list and blob before
 * allocating, and each decoder finishes with End, so a payload with missing or leftover bytes
 * throws InvalidDataException. Decoders turn empty strings and blobs back into null where the
 * encoder sent null as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameCommons.CustomContent;
using CyleMex.Model;
using CyleMex.Net;
using UnityEngine;
using MatchType = CyleMex.Model.MatchType;

namespace CyleMex.Server
{
	// the frames a worker and its session process speak to each other over their one
	// stdin/stdout pair. No Unity type crosses the process boundary: Rect and Vector2 are
	// each flattened to floats on the way out.
	//
	// the encoding is little-endian, with counted lists and a reader that throws
	// InvalidDataException past the end. A frame is capped at MaxFrameBytes and a claim above
	// it ends the pipe rather than being allocated for.
	public static class MatchPipe
	{
		/// <summary>
		/// the byte after the length in every frame; ReadFrame casts it without checking, so a
		/// value outside this list reaches the caller as it is and the caller must reject it.
		/// </summary>
		public enum Kind : byte
		{
			// session → worker, once: versions, hashes, the base archive, and the match's rules
			Setup = 1,
			// worker → session: arena extent, start tick, and the static slice encoded
			Ready = 2,
			// session → worker, every tick: the tick's sliced inputs
			Tick = 3,
			// session → worker: one player left, so their pawn goes with them
			Remove = 4,
			// worker → session, every tick: the per-recipient frames and the tick's effects
			Frames = 5,
			// worker → session: the worker is dead and the RunnerFault it says so with
			Fault = 6,
			// worker → session: a log line from a script
			Log = 7,
			// session → worker: end cleanly
			Stop = 8,
			// session → worker: a player, by id and name, joins as a spectator
			AddSpectator = 9,
		}

		/// <summary>
		/// counts the kind byte plus the payload, so the largest payload is one byte less;
		/// DecodeSetup also uses it as the archive limit, though the archive must in practice fit
		/// in one frame with the rest of the setup.
		/// </summary>
		public const int MaxFrameBytes = 16 * 1024 * 1024;

		/// <summary>
		/// measured in UTF-8 bytes, not characters: Writer.Str shortens a longer string and
		/// Reader.Str rejects a longer length.
		/// </summary>
		const int MaxString = 4 * 1024;
		/// <summary>
		/// roster, seat, recipient, score and recipient-frame lists decode with at most this many
		/// entries.
		/// </summary>
		const int MaxList = 64;
		/// <summary>
		/// the largest per-recipient frame DecodeFrames accepts; EncodeFrames does not check it, so
		/// a larger frame fails only on the reading side.
		/// </summary>
		const int MaxSnapshot = 64 * 1024;

		// one frame: u32 length of kind+payload, the kind byte, the bytes. false only at a clean
		// end of the pipe; a truncated or oversized frame throws rather than limping on.
		public static void WriteFrame(Stream stream, Kind kind, byte[] payload)
		{
			// the length covers the kind byte too: a 10-byte payload gives body 11, written as 0B
			// 00 00 00 and then the kind.
			int body = 1 + (payload != null ? payload.Length : 0);
			byte[] head = new byte[5];
			// little-endian by hand, the same order ReadFrame reassembles.
			head[0] = (byte)body;
			head[1] = (byte)(body >> 8);
			head[2] = (byte)(body >> 16);
			head[3] = (byte)(body >> 24);
			head[4] = (byte)kind;
			stream.Write(head, 0, 5);
			if (payload != null && payload.Length > 0)
				stream.Write(payload, 0, payload.Length);
			// flushing after each frame keeps it from sitting in a stream buffer while the other
			// process blocks waiting for it.
			stream.Flush();
		}

		public static bool ReadFrame(Stream stream, out Kind kind, out byte[] payload)
		{
			kind = 0;
			payload = null;
			byte[] head = new byte[4];
			// zero bytes means the pipe closed between frames, the only case that returns false;
			// one to three bytes means it closed inside a header.
			int got = ReadFully(stream, head, 0, 4);
			if (got == 0)
				return false;
			if (got < 4)
				throw new InvalidDataException("the pipe ended inside a frame header");
			int body = head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24;
			// checked before allocating, so a corrupt length cannot request a huge buffer; a
			// length with the top bit set reads as negative and fails here too, and zero fails
			// because every frame carries at least its kind byte.
			if (body < 1 || body > MaxFrameBytes)
				throw new InvalidDataException($"a frame of {body} bytes");
			byte[] data = new byte[body];
			if (ReadFully(stream, data, 0, body) < body)
				throw new InvalidDataException("the pipe ended inside a frame");
			kind = (Kind)data[0];
			// kind and payload arrive in one read and are split by copying, so the payload has
			// exactly body - 1 bytes, possibly zero.
			payload = new byte[body - 1];
			Buffer.BlockCopy(data, 1, payload, 0, payload.Length);
			return true;
		}

		/// <summary>
		/// Stream.Read may return fewer bytes than asked on a pipe, so this loops until count is
		/// reached or Read returns 0; the caller compares the total with what it needed.
		/// </summary>
		static int ReadFully(Stream s, byte[] buffer, int offset, int count)
		{
			int total = 0;
			while (total < count)
			{
				int n = s.Read(buffer, offset + total, count - total);
				if (n <= 0)
					break;
				total += n;
			}
			return total;
		}

		// ----------------------------------------------------------------------- setup

		// what the match is built from: the wire version, the base hash, the lag compensation
		// and prediction switches, and the match — its package, arena, rules, seed and roster
		public sealed class SetupMessage
		{
			public byte WireVersion;
			public Hash32 BaseHash;
			public bool LagComp;
			public bool AllowPrediction;
			public MatchSetup Setup;
		}

		/// <summary>
		/// a null Rules goes as a default MatchRules and a null archive or custom mode as empty,
		/// which DecodeSetup turns back into null.
		/// </summary>
		public static byte[] EncodeSetup(SetupMessage m)
		{
			var w = new Writer();
			w.Byte(m.WireVersion);
			w.Hash(m.BaseHash);
			w.Bool(m.LagComp);
			w.Bool(m.AllowPrediction);

			var s = m.Setup;
			w.U16(s.MatchSerial);
			w.Hash(s.PackageHash);
			w.Bool(s.HasScripts);
			w.Bytes(s.PackageArchive ?? Array.Empty<byte>());
			w.Str(s.ArenaId);

			var rules = s.Rules ?? new MatchRules();
			w.Byte((byte)rules.Type);
			w.Str(s.CustomMode ?? "");
			w.I32(rules.ScoreToWin);
			w.I32(rules.Lives);
			w.I32(rules.RespawnTicks);
			w.Bool(rules.Competitive);
			// the mode's knobs, every field at once — adding one means adding it here, and the
			// decode below, so a setup never half carries a mode's tuning
			var knobs = rules.Mode;
			w.I32(knobs.MountSpeedPercent);
			w.I32(knobs.MountCastTicks);
			w.I32(knobs.RingAfterSeconds);
			w.I32(knobs.RingCloseSeconds);
			w.I32(knobs.RingDamagePerSecond);
			w.I32(knobs.Mounts);
			w.I32(knobs.RoundWins);
			w.I32(knobs.ZoomLimitTenths);
			w.I32(knobs.Fog);
			w.I32(knobs.FogConeDegrees);
			w.I32(knobs.FogConeLength);
			w.I32(knobs.FriendlyFire);
			w.I32(knobs.FriendlyFirePercent);
			w.I32(knobs.HitPause);
			w.I32(knobs.RangedPauseTicks);
			w.I32(knobs.MeleePauseTicks);
			w.I32(knobs.AttackerPauseTicks);
			w.I32(knobs.CleanSweep);
			// the eight indexed settings follow the named knobs; the count 8 is fixed on both
			// sides rather than sent.
			for (int i = 0; i < 8; i++)
				w.I32(knobs.Setting(i));
			w.I32(s.Seed);
			w.I32(s.FullEvery);
			w.I32(s.EventWindow);
			w.Bool(s.KeepsSaves);
			// sent as a u16, but the decoder refuses more than MaxList (64) players, so a larger
			// roster fails at the reading side.
			w.Count(s.Roster.Count);
			foreach (var p in s.Roster)
			{
				w.U16(p.PlayerId);
				w.Str(p.Name);
				w.Str(p.ClassId);
				w.Byte((byte)p.Team);
				w.Bool(p.IsBot);
				w.I32(p.BotSeed);
				// the flag keeps a null save list apart from an empty one; the decoder allows at
				// most 8 saves per player.
				w.Bool(p.Saves != null);
				if (p.Saves != null)
				{
					w.Count(p.Saves.Count);
					foreach (var save in p.Saves)
					{
						w.Str(save.Key);
						// values go as length-prefixed UTF-8 blobs rather than Str, so they can
						// pass the 4 KB string cap; the decoder allows up to 16384 bytes each.
						w.Bytes(Encoding.UTF8.GetBytes(save.Value ?? ""));
					}
				}
			}
			return w.ToArray();
		}

		public static SetupMessage DecodeSetup(byte[] payload)
		{
			var r = new Reader(payload);
			// object initializers assign in written order, so these reads run in the same order as
			// the encoder's writes.
			var m = new SetupMessage
			{
				WireVersion = r.Byte(),
				BaseHash = r.Hash(),
				LagComp = r.Bool(),
				AllowPrediction = r.Bool()
			};

			var s = new MatchSetup
			{
				MatchSerial = r.U16(),
				PackageHash = r.Hash(),
				HasScripts = r.Bool(),
				PackageArchive = r.Bytes(MaxFrameBytes),
				ArenaId = r.Str()
			};
			// an empty archive stands for none, undoing the encoder's substitution.
			if (s.PackageArchive.Length == 0)
				s.PackageArchive = null;
			s.Rules = new MatchRules { Type = (MatchType)r.Byte() };
			s.CustomMode = r.Str();
			if (s.CustomMode.Length == 0)
				s.CustomMode = null;
			s.Rules.ScoreToWin = r.I32();
			s.Rules.Lives = r.I32();
			s.Rules.RespawnTicks = r.I32();
			s.Rules.Competitive = r.Bool();
			var knobs = new ModeTuning
			{
				MountSpeedPercent = r.I32(),
				MountCastTicks = r.I32(),
				RingAfterSeconds = r.I32(),
				RingCloseSeconds = r.I32(),
				RingDamagePerSecond = r.I32(),
				Mounts = r.I32(),
				RoundWins = r.I32(),
				ZoomLimitTenths = r.I32(),
				Fog = r.I32(),
				FogConeDegrees = r.I32(),
				FogConeLength = r.I32(),
				FriendlyFire = r.I32(),
				FriendlyFirePercent = r.I32(),
				HitPause = r.I32(),
				RangedPauseTicks = r.I32(),
				MeleePauseTicks = r.I32(),
				AttackerPauseTicks = r.I32(),
				CleanSweep = r.I32()
			};
			for (int i = 0; i < 8; i++)
				knobs.SetSetting(i, r.I32());
			s.Rules.Mode = knobs;
			s.Seed = r.I32();
			s.FullEvery = r.I32();
			s.EventWindow = r.I32();
			s.KeepsSaves = r.Bool();
			// the roster count is bounded before any player is built.
			int n = r.Count(MaxList);
			for (int i = 0; i < n; i++)
			{
				var p = new RosterPlayer
				{
					PlayerId = r.U16(),
					Name = r.Str(),
					ClassId = r.Str(),
					Team = (Team)r.Byte(),
					IsBot = r.Bool(),
					BotSeed = r.I32()
				};
				if (r.Bool())
				{
					int sn = r.Count(8);
					p.Saves = new List<KeyValuePair<string, string>>(sn);
					for (int k = 0; k < sn; k++)
						p.Saves.Add(new KeyValuePair<string, string>(r.Str(),
							Encoding.UTF8.GetString(r.Bytes(16384))));
				}
				s.Roster.Add(p);
			}
			// any byte left after the roster means the two sides disagree on layout, so decoding
			// throws.
			r.End();
			m.Setup = s;
			return m;
		}

		// ----------------------------------------------------------------------- ready

		// the schema hash, the arena extent, the start tick, and the static slice
		public static byte[] EncodeReady(MatchInfo info)
		{
			var w = new Writer();
			w.U64(info.SchemaHash);
			// the Rect goes as xMin, yMin, width, height, the same order the Rect constructor
			// takes in DecodeReady.
			w.F32(info.Bounds.xMin);
			w.F32(info.Bounds.yMin);
			w.F32(info.Bounds.width);
			w.F32(info.Bounds.height);
			w.U32(info.StartTick);
			// the decoder accepts at most 16000 bytes here and maps an empty blob back to null.
			w.Bytes(info.Statics ?? Array.Empty<byte>());
			return w.ToArray();
		}

		public static MatchInfo DecodeReady(byte[] payload)
		{
			var r = new Reader(payload);
			var info = new MatchInfo { SchemaHash = r.U64() };
			float x = r.F32(), y = r.F32(), w = r.F32(), h = r.F32();
			info.Bounds = new Rect(x, y, w, h);
			info.StartTick = r.U32();
			var statics = r.Bytes(16000);
			info.Statics = statics.Length > 0 ? statics : null;
			r.End();
			return info;
		}

		// ----------------------------------------------------------------------- tick

		public static byte[] EncodeTick(in TickInput input)
		{
			// each seat becomes a fixed record: a u16 id, 15 bytes of input frame, 22 of
			// prediction and 13 of queue stats, 52 bytes in all.
			var w = new Writer();
			w.U32(input.Tick);
			// a null list goes as zero entries; DecodeTick always builds lists for seats and
			// recipients but leaves commands null when there are none.
			int inputs = input.Inputs?.Count ?? 0;
			w.Count(inputs);
			for (int i = 0; i < inputs; i++)
			{
				var s = input.Inputs[i];
				w.U16(s.PlayerId);
				w.U32(s.Frame.Seq);
				// MoveX and MoveY are signed; the cast keeps their bits, so -1 goes as 255 and the
				// decoder's sbyte cast makes it -1 again.
				w.Byte((byte)s.Frame.MoveX);
				w.Byte((byte)s.Frame.MoveY);
				w.Byte(s.Frame.Action);
				w.F32(s.Frame.Aim.x);
				w.F32(s.Frame.Aim.y);
				var prediction = s.Prediction;
				w.Byte((byte)prediction.Mode);
				w.F32(prediction.Facing);
				w.I32(prediction.ViewLag);
				w.I32(prediction.LeadTicks);
				w.Bool(prediction.HasPos);
				// the position is written even when HasPos is false, keeping the record the same
				// size.
				w.F32(prediction.Pos.x);
				w.F32(prediction.Pos.y);
				var q = s.Queue;
				w.Byte((byte)q.Repeat);
				w.I32(q.Depth);
				// a negative trim count goes as 0, since the wire field is unsigned.
				w.U64((ulong)Math.Max(0L, q.Trimmed));
			}

			int recipients = input.Recipients?.Count ?? 0;
			w.Count(recipients);
			for (int i = 0; i < recipients; i++)
			{
				w.U16(input.Recipients[i].PlayerId);
				w.Bool(input.Recipients[i].InSpectatorSlot);
			}

			int commands = input.Commands?.Count ?? 0;
			w.Count(commands);
			for (int i = 0; i < commands; i++)
			{
				w.U16(input.Commands[i].PlayerId);
				w.Str(input.Commands[i].Command ?? "");
				w.Str(input.Commands[i].Arg ?? "");
			}
			return w.ToArray();
		}

		public static TickInput DecodeTick(byte[] payload)
		{
			var r = new Reader(payload);
			uint tick = r.U32();
			// at most 64 seats and 64 recipients here, and up to 256 commands below.
			int inputs = r.Count(MaxList);
			var list = new List<SeatInput>(inputs);
			for (int i = 0; i < inputs; i++)
			{
				ushort player = r.U16();
				var frame = new WireInputFrame
				{
					Seq = r.U32(),
					MoveX = (sbyte)r.Byte(),
					MoveY = (sbyte)r.Byte(),
					Action = r.Byte(),
					Aim = new Vector2(r.F32(), r.F32())
				};
				byte mode = r.Byte();
				// only modes 0 to 3 and repeats 0 to 2 get past these checks to the PredMode and
				// InputRepeat casts.
				if (mode > 3)
					throw new InvalidDataException($"prediction mode {mode}");
				float facing = r.F32();
				int view = r.I32();
				int lead = r.I32();
				bool hasPos = r.Bool();
				var pos = new Vector2(r.F32(), r.F32());
				var prediction = new PredictedInput((PredMode)mode, facing, view, lead,
					hasPos, pos);
				byte repeat = r.Byte();
				if (repeat > 2)
					throw new InvalidDataException($"input repeat {repeat}");
				int depth = r.I32();
				ulong trimmed = r.U64();
				// depth is clamped to zero or more and trimmed to long.MaxValue, so a large u64
				// cannot turn negative as a long.
				var queue = new SeatQueueStats((InputRepeat)repeat, Math.Max(0, depth),
					(long)Math.Min(trimmed, long.MaxValue));
				list.Add(new SeatInput(player, frame, prediction, queue));
			}
			int recipients = r.Count(MaxList);
			var targets = new List<Recipient>(recipients);
			for (int i = 0; i < recipients; i++)
				targets.Add(new Recipient(r.U16(), r.Bool()));
			int commandCount = r.Count(256);
			List<RunnerCommand> commands = null;
			for (int i = 0; i < commandCount; i++)
			{
				var player = r.U16();
				var peerCommand = r.Str();
				var peerArg = r.Str();
				// both strings must pass the ModeCommands checks, or the whole tick frame is
				// rejected, not just this command.
				if (!ModeCommands.IsCommand(peerCommand) || !ModeCommands.IsArg(peerArg))
					throw new InvalidDataException("a malformed mode command");
				(commands ?? (commands = new List<RunnerCommand>()))
					.Add(new RunnerCommand(player, peerCommand, peerArg));
			}
			r.End();
			return new TickInput(tick, list, targets, commands);
		}

		// ----------------------------------------------------------------------- frames

		public static byte[] EncodeFrames(in TickOutput output)
		{
			// the summary, then four counted lists in this order: scores, recipient frames, save
			// writes and UI updates.
			var w = new Writer();
			w.U32(output.Tick);
			var summary = output.Summary;
			w.Byte((byte)summary.State);
			w.I32(summary.Timer);
			w.Bool(summary.HasWinner);
			w.Byte((byte)summary.WinTeam);
			int scores = summary.Scores?.Count ?? 0;
			w.Count(scores);
			for (int i = 0; i < scores; i++)
			{
				w.Byte((byte)summary.Scores[i].Team);
				w.I32(summary.Scores[i].Score);
			}
			int frames = output.Frames?.Count ?? 0;
			w.Count(frames);
			for (int i = 0; i < frames; i++)
			{
				w.U16(output.Frames[i].PlayerId);
				w.Bytes(output.Frames[i].Bytes ?? Array.Empty<byte>());
			}
			int saves = output.Saves?.Count ?? 0;
			w.Count(saves);
			for (int i = 0; i < saves; i++)
			{
				var save = output.Saves[i];
				w.U16(save.PlayerId);
				w.Str(save.Slot ?? "");
				// the flag lets a null Json, sent as no blob at all, be told apart from an empty
				// string.
				w.Bool(save.Json != null);
				if (save.Json != null)
					w.Bytes(Encoding.UTF8.GetBytes(save.Json));
			}
			int ui = output.Ui?.Count ?? 0;
			w.Count(ui);
			for (int i = 0; i < ui; i++)
			{
				var update = output.Ui[i];
				w.U16(update.PlayerId);
				w.Str(update.Key ?? "");
				w.Byte((byte)update.Value.Kind);
				// Absent writes only its kind byte; a kind not listed here also writes nothing
				// after it, and DecodeFrames then rejects it.
				switch (update.Value.Kind)
				{
					case UiValue.Kinds.Bool: w.Bool(update.Value.Bool); break;
					case UiValue.Kinds.Number: w.F32(update.Value.Number); break;
					case UiValue.Kinds.TextValue: w.Bytes(Encoding.UTF8.GetBytes(update.Value.Text ?? "")); break;
				}
			}
			return w.ToArray();
		}

		public static TickOutput DecodeFrames(byte[] payload)
		{
			var r = new Reader(payload);
			uint tick = r.U32();
			var state = (MatchState)r.Byte();
			int timer = r.I32();
			bool hasWinner = r.Bool();
			var winTeam = (Team)r.Byte();
			int n = r.Count(MaxList);
			var scores = new List<TeamScore>(n);
			for (int i = 0; i < n; i++)
				scores.Add(new TeamScore((Team)r.Byte(), r.I32()));
			int f = r.Count(MaxList);
			var frames = new List<RecipientFrame>(f);
			// each recipient frame is capped at MaxSnapshot, so 64 of them total at most 4 MB,
			// inside MaxFrameBytes.
			for (int i = 0; i < f; i++)
				frames.Add(new RecipientFrame(r.U16(), r.Bytes(MaxSnapshot)));
			int saveCount = r.Count(512);
			List<SaveWrite> saves = null;
			for (int i = 0; i < saveCount; i++)
			{
				ushort player = r.U16();
				var slot = r.Str();
				string json = r.Bool() ? Encoding.UTF8.GetString(r.Bytes(16384)) : null;
				(saves ?? (saves = new List<SaveWrite>())).Add(new SaveWrite(player, slot, json));
			}
			int uiCount = r.Count(16384);
			List<UiUpdate> ui = null;
			for (int i = 0; i < uiCount; i++)
			{
				ushort player = r.U16();
				var key = r.Str();
				// a key that fails MatchUi.IsKey rejects the whole frame before any update is
				// built.
				if (!MatchUi.IsKey(key))
					throw new InvalidDataException("a malformed UI key");
				var kind = (UiValue.Kinds)r.Byte();
				UiValue value;
				switch (kind)
				{
					case UiValue.Kinds.Absent: value = UiValue.Absent; break;
					case UiValue.Kinds.Bool: value = UiValue.Of(r.Bool()); break;
					case UiValue.Kinds.Number: value = UiValue.Of(r.F32()); break;
					// text values are capped at 240 UTF-8 bytes on decode, much tighter than on
					// encode.
					case UiValue.Kinds.TextValue: value = UiValue.Of(Encoding.UTF8.GetString(r.Bytes(240))); break;
					default: throw new InvalidDataException($"UI value kind {(int)kind}");
				}
				(ui ?? (ui = new List<UiUpdate>())).Add(new UiUpdate(player, key, value));
			}
			r.End();
			return new TickOutput(tick, new MatchSummary(state, timer, hasWinner, winTeam, scores),
				frames, saves, ui);
		}

		// ----------------------------------------------------------------------- fault

		public static byte[] EncodeFault(RunnerFault fault, string text)
		{
			var w = new Writer();
			w.Byte((byte)fault);
			// text is cut to 200 characters, at most 800 UTF-8 bytes, so it stays inside the 4 KB
			// string cap.
			w.Str(text == null ? "" : text.Length > 200 ? text.Substring(0, 200) : text);
			return w.ToArray();
		}

		public static RunnerStatus DecodeFault(byte[] payload)
		{
			var r = new Reader(payload);
			var fault = (RunnerFault)r.Byte();
			var text = r.Str();
			r.End();
			// a zero or undefined fault byte becomes WorkerExited, so the session receives a
			// RunnerFault defined by the enum.
			if ((byte)fault == 0 || !Enum.IsDefined(typeof(RunnerFault), fault))
				fault = RunnerFault.WorkerExited;
			return RunnerStatus.Faulted(fault, text);
		}

		// ----------------------------------------------------------------------- log

		// a script's log line, forwarded verbatim with its level
		public static byte[] EncodeLog(int level, string text)
		{
			var w = new Writer();
			// only the low byte of level is sent, so a level comes through unchanged only within 0
			// to 255.
			w.Byte((byte)level);
			// cut to 400 characters before the string cap applies.
			w.Str(text == null ? "" : text.Length > 400 ? text.Substring(0, 400) : text);
			return w.ToArray();
		}

		public static (int level, string text) DecodeLog(byte[] payload)
		{
			var r = new Reader(payload);
			int level = r.Byte();
			string text = r.Str();
			r.End();
			return (level, text);
		}

		// ----------------------------------------------------------------------- remove

		public static byte[] EncodeRemove(ushort playerId)
		{
			var w = new Writer();
			w.U16(playerId);
			return w.ToArray();
		}

		public static ushort DecodeRemove(byte[] payload)
		{
			var r = new Reader(payload);
			ushort id = r.U16();
			r.End();
			return id;
		}

		// ----------------------------------------------------------------------- spectator

		public static byte[] EncodeAddSpectator(ushort playerId, string name)
		{
			var w = new Writer();
			w.U16(playerId);
			// a null name is sent as empty and decodes as an empty string, not null.
			w.Str(name ?? "");
			return w.ToArray();
		}

		public static (ushort playerId, string name) DecodeAddSpectator(byte[] payload)
		{
			var r = new Reader(payload);
			ushort id = r.U16();
			string name = r.Str();
			r.End();
			return (id, name);
		}

		// ----------------------------------------------------------------------- codec

		sealed class Writer
		{
			/// <summary>
			/// BinaryWriter writes integers and floats little-endian, the order Reader decodes by
			/// hand.
			/// </summary>
			readonly MemoryStream ms = new MemoryStream();
			readonly BinaryWriter w;

			public Writer()
			{
				w = new BinaryWriter(ms, Encoding.UTF8);
			}

			public void Byte(byte v) { w.Write(v); }
			public void Bool(bool v) { w.Write(v ? (byte)1 : (byte)0); }
			public void U16(ushort v) { w.Write(v); }
			public void U32(uint v) { w.Write(v); }
			public void I32(int v) { w.Write(v); }
			public void U64(ulong v) { w.Write(v); }
			public void F32(float v) { w.Write(v); }

			/// <summary>
			/// the counterpart of Reader.Count, where the per-list limit is enforced.
			/// </summary>
			public void Count(int n)
			{
				w.Write((ushort)n);
			}

			/// <summary>
			/// no length prefix: Reader.Hash always takes exactly 32 bytes.
			/// </summary>
			public void Hash(Hash32 h)
			{
				var b = h.ToArray();
				w.Write(b, 0, b.Length);
			}

			/// <summary>
			/// a signed i32 length, then the bytes; a null array throws here, which is why callers
			/// pass Array.Empty.
			/// </summary>
			public void Bytes(byte[] b)
			{
				w.Write(b.Length);
				w.Write(b, 0, b.Length);
			}

			/// <summary>
			/// when the UTF-8 form exceeds MaxString, the string is re-encoded from its first 1024
			/// characters; at no more than 3 bytes per character that is at most 3072 bytes, under
			/// the 4096 cap.
			/// </summary>
			public void Str(string s)
			{
				var b = Encoding.UTF8.GetBytes(s ?? "");
				if (b.Length > MaxString)
					b = Encoding.UTF8.GetBytes((s ?? "").Substring(0, Math.Min(s.Length, 1024)));
				w.Write((ushort)b.Length);
				w.Write(b, 0, b.Length);
			}

			public byte[] ToArray()
			{
				w.Flush();
				return ms.ToArray();
			}
		}

		sealed class Reader
		{
			readonly byte[] b;
			int p;

			public Reader(byte[] payload)
			{
				b = payload ?? Array.Empty<byte>();
			}

			/// <summary>
			/// the n &lt; 0 test catches lengths that arrived negative.
			/// </summary>
			void Need(int n)
			{
				if (n < 0 || p + n > b.Length)
					throw new InvalidDataException("a pipe frame is too short");
			}

			public byte Byte()
			{
				Need(1);
				return b[p++];
			}

			public bool Bool() => Byte() != 0;

			public ushort U16()
			{
				Need(2);
				// little-endian: low byte first.
				var v = (ushort)(b[p] | b[p + 1] << 8);
				p += 2;
				return v;
			}

			public uint U32()
			{
				Need(4);
				int v = b[p] | b[p + 1] << 8 | b[p + 2] << 16 | b[p + 3] << 24;
				p += 4;
				return (uint)v;
			}

			public int I32() => (int)U32();
			/// <summary>
			/// operands evaluate left to right, so the first four bytes form the low half and the
			/// next four the high half.
			/// </summary>
			public ulong U64() => U32() | (ulong)U32() << 32;

			public float F32()
			{
				Need(4);
				var v = BitConverter.ToSingle(b, p);
				p += 4;
				return v;
			}

			public int Count(int max)
			{
				// the limit is checked before the caller sizes a list from it.
				int n = U16();
				if (n > max)
					throw new InvalidDataException($"a pipe list of {n} entries");
				return n;
			}

			public Hash32 Hash()
			{
				Need(32);
				var h = new Hash32(b, p);
				p += 32;
				return h;
			}

			public byte[] Bytes(int max)
			{
				// read signed, so a length of 2^31 or more arrives negative and is rejected with
				// the oversized ones.
				int n = I32();
				if (n < 0 || n > max)
					throw new InvalidDataException($"a pipe blob of {n} bytes");
				Need(n);
				var v = new byte[n];
				Buffer.BlockCopy(b, p, v, 0, n);
				p += n;
				return v;
			}

			public string Str()
			{
				int n = U16();
				if (n > MaxString)
					throw new InvalidDataException($"a pipe string of {n} bytes");
				Need(n);
				var s = Encoding.UTF8.GetString(b, p, n);
				p += n;
				return s;
			}

			public void End()
			{
				// each decoder calls this last, so bytes left over from a mismatched layout throw
				// instead of being ignored.
				if (p != b.Length)
					throw new InvalidDataException($"{b.Length - p} bytes left in a pipe frame");
			}
		}
	}
}
