/*
 * Stand-in for System.Speech.Synthesis (.NET Framework), which Mono lacks. It holds only the members
 * the popup's read-aloud calls and hands the speaking on to Debian's espeak-ng: the installed voices
 * are those `espeak-ng --voices` lists, SpeakAsync runs espeak-ng with the selected voice, and
 * SpeakCompleted is raised when that process ends (with Error when it fails to run or exits
 * non-zero, Cancelled when SpeakAsyncCancelAll stopped it).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace System.Speech.Synthesis
{
    public class Prompt
    {
        public Prompt(string textToSpeak) { Text = textToSpeak; }
        internal string Text;
    }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, string language)
        {
            Name = name; Language = language;
            try { Culture = new CultureInfo(language); } catch (ArgumentException) { Culture = CultureInfo.InvariantCulture; }
        }
        internal string Language;
        public string Name { get; private set; }
        public CultureInfo Culture { get; private set; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; Enabled = true; }
        public bool Enabled { get; set; }
        public VoiceInfo VoiceInfo { get; private set; }
    }

    public abstract class PromptEventArgs : AsyncCompletedEventArgs
    {
        internal PromptEventArgs(Prompt prompt, Exception error, bool cancelled) : base(error, cancelled, prompt) { Prompt = prompt; }
        public Prompt Prompt { get; private set; }
    }

    public class SpeakCompletedEventArgs : PromptEventArgs
    {
        internal SpeakCompletedEventArgs(Prompt prompt, Exception error, bool cancelled) : base(prompt, error, cancelled) { }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        const string Program = "espeak-ng";
        VoiceInfo voice;
        List<InstalledVoice> voices;
        readonly List<Process> running = new List<Process>();

        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        // espeak-ng lists its voices once; the list is kept, as installed voices stay for the process.
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            if (voices != null) return voices.AsReadOnly();
            var found = new List<InstalledVoice>();
            var list = new ProcessStartInfo(Program, "--voices") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(list))
            {
                // Each line after the heading: priority, language, age/gender, voice name, file, ...
                process.StandardOutput.ReadLine();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    var columns = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (columns.Length >= 4) found.Add(new InstalledVoice(new VoiceInfo(columns[3], columns[1])));
                }
                process.WaitForExit();
            }
            voices = found;
            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            // Enabled is not checked, so a voice whose Enabled was set to false is still selected;
            // System.Speech throws ArgumentException for a disabled voice.
            foreach (var installed in GetInstalledVoices())
                if (installed.VoiceInfo.Name == name) { voice = installed.VoiceInfo; return; }
            throw new ArgumentException("No voice named " + name, "name");
        }

        // espeak-ng plays on the default audio output on its own.
        public void SetOutputToDefaultAudioDevice() { }

        public Prompt SpeakAsync(string textToSpeak)
        {
            var prompt = new Prompt(textToSpeak);
            // espeak-ng is given the selected voice's language, not its name, so two voices that
            // share a language sound the same here.
            var start = new ProcessStartInfo(Program, voice != null ? "-v " + voice.Language : "") { UseShellExecute = false, RedirectStandardInput = true };
            Process process;
            try
            {
                process = new Process { StartInfo = start, EnableRaisingEvents = true };
                process.Exited += delegate
                {
                    bool cancelled;
                    lock (running) cancelled = !running.Remove(process);
                    var error = !cancelled && process.ExitCode != 0 ? new InvalidOperationException(Program + " exited with " + process.ExitCode) : null;
                    Raise(prompt, error, cancelled);
                };
                // Each call starts its own espeak-ng process at once, so overlapping calls speak
                // together, unlike System.Speech, which queues asynchronous prompts and speaks
                // them one after another.
                process.Start();
                lock (running) running.Add(process);
                process.StandardInput.Write(textToSpeak);
                process.StandardInput.Close();
            }
            catch (Exception error)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { Raise(prompt, error, false); });
            }
            return prompt;
        }

        void Raise(Prompt prompt, Exception error, bool cancelled)
        {
            var handler = SpeakCompleted;
            if (handler != null) handler(this, new SpeakCompletedEventArgs(prompt, error, cancelled));
        }

        public void SpeakAsyncCancelAll()
        {
            Process[] stopping;
            lock (running) { stopping = running.ToArray(); running.Clear(); }
            foreach (var process in stopping)
                try { process.Kill(); } catch (InvalidOperationException) { }
        }

        public void Dispose() { SpeakAsyncCancelAll(); }
    }
}
