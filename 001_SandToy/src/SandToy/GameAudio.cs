/*
 * Plays sound effects and music through an XACT audio engine loaded in Initialize, and every play
 * method does nothing while that engine is null. One-shot cues draw on a small per-frame budget,
 * are tracked in a list, and are disposed by Update once they stop. A fixed set of looping cues,
 * one per slot, is primed paused at start. Each Update resumes a slot and places it at an emitter
 * when any of four per-player AudioRequest objects flags it, and pauses it otherwise. FlamesOn is
 * raised by callers and cleared at the end of every Update, so it must be set again each frame.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

#endregion

namespace SandToy
{
    public class AudioComponent : GameComponent
    {
        private Game1 Game;
        public AudioEngine AudioEngine;
        WaveBank waveBank;
        public bool FlamesOn;
        public SoundBank SoundBank;
        public WaveBank MusicBank;

        /// <summary>
        /// One request per player, created lazily by GetRequst; Update reads their flags and
        /// emitters.
        /// </summary>
        AudioRequest[] Requests = new AudioRequest[4];
        AudioListener Listener = new AudioListener();
        AudioEmitter Emitter = new AudioEmitter();

        /// <summary>
        /// Per-frame budget for one-shot cues: Update refills it by 2 up to a cap of 6, and
        /// LimitHit spends one per attempt.
        /// </summary>
        public int FrameSoundLimit;

        public Cue Music;
        public Cue HitHeavy;
        public bool IsMusicPlaying;

        List<Cue> PlayingCues = new List<Cue>();
        List<Cue> CuesToRemove = new List<Cue>();

        /// <summary>
        /// One looping cue per request slot; the index matches AudioRequest.CueRequest, and
        /// unassigned slots stay null.
        /// </summary>
        public Cue[] AddCues = new Cue[20];

        public AudioComponent(Game1 Game)
            : base(Game)
        {
            this.Game = Game;
        }

        /// <summary>
        /// Music skips the frame budget and the 20-cue cap, but is still tracked so Update disposes
        /// it once it stops.
        /// </summary>
        public void PlayMusic(String CueName)
        {
            if (AudioEngine == null) return;
            try
            {
               
                Music = SoundBank.GetCue(CueName);
                Music.Play();
                PlayingCues.Add(Music);
            }
            catch
            {
            }
        }

        private bool CanPlay()
        {
            return AudioEngine != null && PlayingCues.Count() < 20;
        }

        public void PlayCue(String CueName)
        {
            if (!CanPlay()) return;

            // This runs after CanPlay, so a refused call still spends budget; any exception from
            // lookup or playback is swallowed and the sound is skipped.
            if (LimitHit()) return;
            try
            {
                Cue Cue = SoundBank.GetCue(CueName);
                
                Cue.Play();
                PlayingCues.Add(Cue);
            }
            catch
            {
            }
        }

        public void PlayCue(String CueName, AudioEmitter Emitter)
        {
            // A null emitter falls back to the non-positional overload instead of reaching
            // Apply3D.
            if (Emitter == null)
            {
                PlayCue(CueName);
                return;
            }

            if (!CanPlay()) return;

            if (LimitHit()) return;
            try
            {
                Cue Cue = SoundBank.GetCue(CueName);
                Cue.Apply3D(Listener, Emitter);
                Cue.Play();
                PlayingCues.Add(Cue);
            }
            catch
            {
            }
        }

        public void PlayCue(String CueName, AudioEmitter Emitter, string Variable, float Value)
        {
            if (!CanPlay()) return;

            if (LimitHit()) return;
            try
            {
                Cue Cue = SoundBank.GetCue(CueName);
                Cue.SetVariable(Variable, Value);
                Cue.Apply3D(Listener, Emitter);
                Cue.Play();
                PlayingCues.Add(Cue);
            }
            catch
            {
            }
        }

        public override void Initialize()
        {
            try
            {

                // If the engine can't load, Initialize returns before loading banks, registering
                // the XUL handler or calling base.Initialize, leaving AudioEngine null for every
                // later check.
                AudioEngine = new AudioEngine("Content/Audio/FountainAudio.xgs");
            }
            catch
            {
                return;
            }
            // The four-argument WaveBank constructor makes a streaming bank, read from disk as the
            // music plays.
            MusicBank = new WaveBank(AudioEngine, @"Content/Audio/Music.xwb", 0, 45);
            waveBank = new WaveBank(AudioEngine, @"Content/Audio/Loops.xwb");
            SoundBank = new SoundBank(AudioEngine, @"Content/Audio/Loops.xsb");

            AudioEngine.Update();

            Listener = new AudioListener();

            HitHeavy = SoundBank.GetCue("HitConcrete");

            // Several slots reuse a cue name, but each GetCue call returns its own Cue, so those
            // slots pause and resume independently.
            AddCues[0] = SoundBank.GetCue("EraseParticles");
            AddCues[1] = SoundBank.GetCue("Fire2");
            AddCues[2] = SoundBank.GetCue("AddVine");
            AddCues[11] = SoundBank.GetCue("AddGlop");
            AddCues[5] = SoundBank.GetCue("AddGlop");
            AddCues[7] = SoundBank.GetCue("BrickSlide");
            AddCues[16] = SoundBank.GetCue("AddGlop");
            AddCues[4] = SoundBank.GetCue("AddOil");
            AddCues[9] = SoundBank.GetCue("AddIcing");
            AddCues[8] = SoundBank.GetCue("DoomDustDrop");
            AddCues[10] = SoundBank.GetCue("DoomDustDrop");
            AddCues[13] = SoundBank.GetCue("AddIcing");
            AddCues[14] = SoundBank.GetCue("AddWither");

            // Play followed by Pause leaves each looping cue ready for Update to Resume instead of
            // starting it fresh.
            for (int I = 0; I < AddCues.Count(); I++)
            {
                if (AddCues[I] != null && !AddCues[I].IsPlaying)
                {
                    AddCues[I].Apply3D(Listener, Emitter);
                    AddCues[I].Play();
                    AddCues[I].Pause();
                }

            }

            UpdateVolumes();
            Game.XULBase.EventHandlers.Add("audio", HandleXULEvent);
            
            base.Initialize();
        }

       /// <summary>
       /// Returns the same object on every call for a given id, so flags and an emitter set by a
       /// caller stay until changed.
       /// </summary>
       public AudioRequest GetRequst(int PlayerID)
        {
            // Ids past the four-entry array fall back to 0.
            if (PlayerID >= 4) PlayerID = 0;
            if (Requests[PlayerID] == null)
            {
                Requests[PlayerID] = new AudioRequest();
            }
            return Requests[PlayerID];
        }

     

        public override void  Update(GameTime gameTime)
        {
             Update();
        }

        public void Update()
        {
            if (AudioEngine == null) return;

            // Finished cues go to a separate list because removing them from PlayingCues inside
            // this foreach would break the enumeration; finally still queues a cue when Dispose
            // throws.
            foreach (Cue cue in PlayingCues)
            {
                if (cue.IsStopped || cue.IsDisposed)

                {
                    try
                    {

                        if (!cue.IsDisposed)
                            cue.Dispose();
                    }
                    finally
                    {
                        CuesToRemove.Add(cue);
                    }
                }
            }

            foreach (Cue cue in CuesToRemove)
            {
                PlayingCues.Remove(cue);
            }

            CuesToRemove.Clear();

      
            AudioEngine.Update();

            // A negative budget left by refused plays is reset first, so debt doesn't carry over.
            // For example, the budget goes 0 -> 2, and three plays leave 1, 0, -1 with the third
            // refused; the next frame goes -1 -> 0 -> 2.
            if (FrameSoundLimit < 0)
            {
                FrameSoundLimit = 0;
            }

            FrameSoundLimit += 2;

            if (FrameSoundLimit > 6) FrameSoundLimit = 6;

            // The listener follows horizontal scroll and moves away as zoom shrinks: Zoom 1 puts
            // it at z 2400, Zoom 2 at 1800.
            Listener.Position = new Vector3(Game.SandV3.GPUParticles.Scroll.X, 0f, 1200f + 1200f/Game.SandV3.GPUParticles.Zoom);

            if (FlamesOn)
            {
                Game.Audio.GetRequst(0).CueRequest[1] = true;
                Game.Audio.GetRequst(1).CueRequest[1] = true;
                Game.Audio.GetRequst(2).CueRequest[1] = true;
                Game.Audio.GetRequst(3).CueRequest[1] = true;
            }

            for (int I = 0; I < AddCues.Count(); I++)
            {
                if (AddCues[I] != null)
                {
                    AudioEmitter LastEmitter = null;
                    // When several players flag the same slot, the emitter of the highest-numbered
                    // player wins.
                    for (int N = 0; N < Requests.Count(); N++)
                    {
                        if (Requests[N] != null && Requests[N].CueRequest[I])
                            LastEmitter = Requests[N].Emitter;


                    }

                    if (LastEmitter == null && !AddCues[I].IsPaused)
                    {

                        AddCues[I].Pause();
                    }
                    if (LastEmitter != null && !AddCues[I].IsPlaying)
                    {
                        AddCues[I].Apply3D(Listener, LastEmitter);

                        AddCues[I].Play();
                    }
                    else
                    {
                        if (LastEmitter != null && AddCues[I].IsPaused)
                        {

                            AddCues[I].Resume();
                        }
                        // A running loop gets its 3D position refreshed every frame so it follows
                        // the emitter.
                        if (AddCues[I].IsPlaying && LastEmitter != null)
                        {
                            AddCues[I].Apply3D(Listener, LastEmitter);
                        }
                    }

                }
            }

            // Only FlamesOn is reset here; CueRequest flags are read but left as they are.
            FlamesOn = false;
        }

        public void UpdateVolumes()
        {
            // Both volumes are clamped to 0–2 and written back, so the game's settings hold the
            // value actually applied.
            Game.SFXVolume = MathHelper.Clamp(Game.SFXVolume, 0f, 2f);
            Game.MusicVolume = MathHelper.Clamp(Game.MusicVolume, 0f, 2f);
            AudioEngine.GetCategory("Default").SetVolume(Game.SFXVolume);
            AudioEngine.GetCategory("Music").SetVolume(Game.MusicVolume);
        }

        /// <summary>
        /// Spends one unit even when it returns true; Update clears the resulting negative value.
        /// </summary>
        public bool LimitHit()
        {
            FrameSoundLimit--;
            return (FrameSoundLimit < 0);
        }

        public void StopAllSounds()
        {

            for (int I = 0; I < AddCues.Count(); I++)
            {
                if (AddCues[I] != null && AddCues[I].IsPlaying)
                {
                    AddCues[I].Pause();
                }
            }
        }

        private void HandleXULEvent(int Id, string Data)
        {
            
        }




    }

    public class AudioRequest
    {
        public AudioEmitter Emitter;

        public bool[] CueRequest = new bool[20];
       
        public AudioRequest()
        {
           
        }

        

    }
}
