/*
 * Holds the run state of one scripted action: its Lua thread, start arguments and lifecycle flags,
 * plus a current phase and tick count that apply when Phases is set.
 */
using System;
using MoonSharp.Interpreter;
using CyleMex.Model;
using Object = UnityEngine.Object;

namespace CyleMex.Scripting
{
	/// <summary>
	/// A running action track.
	/// </summary>
	internal sealed class ActionTrack
	{
		public string Name;
		public string ActionName;
		public string Context;

		public DynValue Thread;
		public DynValue StartArgs;
		public bool Exclusive;
		public bool Persistent;
		public bool Started;
		public bool Stopped;

		public Table Phases;
		public const string StartPhase = "start";
		public Table State;
		public string Phase;
		public int PhaseTicks;
		public int LastSerial = -1;
		public bool IsPhased => Phases != null;
	}
}
