// Stand-in for the console's gamer services (Microsoft.Xna.Framework.GamerServices of XNA 4.0): the Guide
// overlay, signed-in profiles and their privileges. Nothing here is rebuilt; answers come from settings:
// SANDTOY_MESSAGEBOX, SANDTOY_KEYBOARD, SANDTOY_GAMER (see notes), SANDTOY_PAD turns on the controller stand-in.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices
{
	/// <summary>
	/// Pumps the stand-ins once a frame: completes pending Guide calls, raises SignedIn for gamers signed in at
	/// start, and maps the keyboard onto pad 1 when SANDTOY_PAD=1.
	/// </summary>
	public class GamerServicesComponent : GameComponent
	{
		internal static GamerServicesComponent Instance;
		bool Started;
		bool PadFromKeyboard = Environment.GetEnvironmentVariable("SANDTOY_PAD") == "1";

		public GamerServicesComponent(Game game)
			: base(game)
		{
			Instance = this;
			if (PadFromKeyboard)
				Stubs.VirtualPad.Attach();
		}

		public override void Update(GameTime gameTime)
		{
			if (!Started)
			{
				Started = true;
				foreach (SignedInGamer G in Gamer.SignedInGamers)
					SignedInGamer.RaiseSignedIn(G);
			}
			List<AsyncResult> Due = new List<AsyncResult>(AsyncResult.Pending);
			AsyncResult.Pending.Clear();
			foreach (AsyncResult R in Due)
				R.Complete();
			if (PadFromKeyboard)
				Stubs.VirtualPad.UpdateFromKeyboard();
			base.Update(gameTime);
		}
	}

	/// <summary>
	/// The result of a Begin call. Guide calls complete on the next GamerServicesComponent.Update (the overlay
	/// closes a frame later); other calls complete at once.
	/// </summary>
	internal class AsyncResult : IAsyncResult
	{
		internal static List<AsyncResult> Pending = new List<AsyncResult>();
		internal object Result;
		AsyncCallback Callback;
		ManualResetEvent Done = new ManualResetEvent(false);

		public object AsyncState { get; private set; }
		public WaitHandle AsyncWaitHandle { get { return Done; } }
		public bool CompletedSynchronously { get; private set; }
		public bool IsCompleted { get; private set; }

		internal static AsyncResult Begin(object Result, AsyncCallback Callback, object State, bool Deferred)
		{
			AsyncResult R = new AsyncResult { Result = Result, Callback = Callback, AsyncState = State };
			if (Deferred)
				Pending.Add(R);
			else
			{
				R.CompletedSynchronously = true;
				R.Complete();
			}
			return R;
		}

		internal void Complete()
		{
			IsCompleted = true;
			Done.Set();
			if (Callback != null)
				Callback(this);
		}

		internal static T End<T>(IAsyncResult Result)
		{
			AsyncResult R = (AsyncResult)Result;
			R.AsyncWaitHandle.WaitOne();
			return (T)R.Result;
		}
	}

	public enum MessageBoxIcon { None, Error, Warning, Alert }

	public static class Guide
	{
		/// <summary>
		/// The licence this stand-in reports: a trial. Only a test's own call turns it off; no setting does.
		/// </summary>
		public static bool SimulateTrialMode = true;

		public static bool IsTrialMode { get { return SimulateTrialMode; } }

		/// <summary>The overlay never opens over the game.</summary>
		public static bool IsVisible { get { return false; } }

		/// <summary>No sign-in dialog: who is signed in is fixed by SANDTOY_GAMER.</summary>
		public static void ShowSignIn(int paneCount, bool onlineOnly)
		{
		}

		/// <summary>No marketplace: nothing can be bought, the trial stays.</summary>
		public static void ShowMarketplace(PlayerIndex player)
		{
		}

		/// <summary>Answers with the button index in SANDTOY_MESSAGEBOX, or null (cancelled) when unset.</summary>
		public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
		{
			string Answer = Environment.GetEnvironmentVariable("SANDTOY_MESSAGEBOX");
			return AsyncResult.Begin(Answer == null ? (int?)null : int.Parse(Answer), callback, state, true);
		}

		public static int? EndShowMessageBox(IAsyncResult result)
		{
			return AsyncResult.End<int?>(result);
		}

		/// <summary>Answers with the text in SANDTOY_KEYBOARD, or null (cancelled) when unset.</summary>
		public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
		{
			return AsyncResult.Begin(Environment.GetEnvironmentVariable("SANDTOY_KEYBOARD"), callback, state, true);
		}

		public static string EndShowKeyboardInput(IAsyncResult result)
		{
			return AsyncResult.End<string>(result);
		}
	}

	public class Gamer
	{
		public string Gamertag { get; internal set; }

		/// <summary>SANDTOY_GAMER=&lt;gamertag&gt; signs that gamer in on pad One; otherwise nobody is signed in.</summary>
		public static SignedInGamerCollection SignedInGamers { get; private set; }

		static Gamer()
		{
			List<SignedInGamer> Gamers = new List<SignedInGamer>();
			string Tag = Environment.GetEnvironmentVariable("SANDTOY_GAMER");
			if (!string.IsNullOrEmpty(Tag))
				Gamers.Add(new SignedInGamer(Tag, PlayerIndex.One));
			SignedInGamers = new SignedInGamerCollection(Gamers);
		}
	}

	public class SignedInGamer : Gamer
	{
		public PlayerIndex PlayerIndex { get; private set; }
		public GamerPrivileges Privileges { get; private set; }

		/// <summary>Raised by the first GamerServicesComponent.Update for each gamer signed in at start.</summary>
		public static event EventHandler<SignedInEventArgs> SignedIn;
		/// <summary>Nobody signs out here.</summary>
		public static event EventHandler<SignedOutEventArgs> SignedOut { add { } remove { } }

		internal SignedInGamer(string Gamertag, PlayerIndex PlayerIndex)
		{
			this.Gamertag = Gamertag;
			this.PlayerIndex = PlayerIndex;
			Privileges = new GamerPrivileges();
		}

		internal static void RaiseSignedIn(SignedInGamer Gamer)
		{
			if (SignedIn != null)
				SignedIn(null, new SignedInEventArgs(Gamer));
		}
	}

	public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
	{
		internal SignedInGamerCollection(IList<SignedInGamer> Gamers)
			: base(Gamers)
		{
		}

		/// <summary>The gamer signed in on that pad, or null.</summary>
		public SignedInGamer this[PlayerIndex index]
		{
			get
			{
				foreach (SignedInGamer G in this)
					if (G.PlayerIndex == index)
						return G;
				return null;
			}
		}
	}

	public class GamerPrivileges
	{
		/// <summary>Nothing can be bought here.</summary>
		public bool AllowPurchaseContent { get { return false; } }
	}

	public class SignedInEventArgs : EventArgs
	{
		public SignedInGamer Gamer { get; private set; }
		public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
	}

	public class SignedOutEventArgs : EventArgs
	{
		public SignedInGamer Gamer { get; private set; }
	}
}

namespace System.Threading
{
	public static class XnaThreadExtensions
	{
		/// <summary>Pins a thread to an Xbox hardware thread; there is none to pick here.</summary>
		public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads)
		{
		}
	}
}
