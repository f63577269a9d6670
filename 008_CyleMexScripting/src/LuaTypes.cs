using System;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

namespace CyleMex.Scripting
{
	/// <summary>
	/// Reflection registration of the whole wrapper surface for the script runtimes.
	///
	/// Deliberately NOT global: only the explicitly named <c>*Lua</c> types go through here.
	/// Automatic type registration must stay off, so any unregistered CLR type a script reaches
	/// errors instead of being exposed.
	/// </summary>
	public static class LuaTypes
	{
		private static readonly object Gate = new object();
		private static bool registered;

		public static void RegisterOnce()
		{
			lock (Gate)
			{
				// Idempotent under the lock: repeat calls from several script runtimes register
				// nothing twice.
				if (registered)
					return;
				// The check asks about typeof(object) as a probe, so any policy that would
				// auto-register an arbitrary type fails startup instead of leaking CLR objects to
				// scripts.
				if (UserData.RegistrationPolicy.AllowTypeAutoRegistration(typeof(object)))
					throw new InvalidOperationException(
						"MoonSharp automatic type registration must stay off: it exposes every CLR object to scripts");
				const InteropAccessMode Mode = InteropAccessMode.Default;
				UserData.RegisterType<EntityLua>(Mode);
				UserData.RegisterType<FighterLua>(Mode);
				UserData.RegisterType<ActorLua>(Mode);
				UserData.RegisterType<StatusLua>(Mode);
				UserData.RegisterType<ContactLua>(Mode);
				UserData.RegisterType<WorldLua>(Mode);
				UserData.RegisterType<InputLua>(Mode);
				UserData.RegisterType<ModeLua>(Mode);
				UserData.RegisterType<BotLua>(Mode);
				UserData.RegisterType<BotFighterView>(Mode);
				UserData.RegisterType<BotActorView>(Mode);
				UserData.RegisterType<BotWorldView>(Mode);
				UserData.RegisterType<ReadOnlyTable>(Mode);
				// Set only after every type is registered, so an exception above leaves the flag
				// false and the next call retries.
				registered = true;
			}
		}
	}
}
