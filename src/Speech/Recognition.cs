/*
 * Wraps a native speech recognition engine. The constructor opens a log file, loads Speech.jconf
 * from the assembly's folder, creates the engine and registers callbacks that receive a GCHandle
 * to this object. Recognize hands a sample array to the engine through static fields and then runs
 * the engine on them. The Raise methods pass progress and results on to subscribers, and Dispose
 * releases the engine, the log stream, the path buffer and the handle.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace Speech
{
    // 認識語の品詞
    public enum Category
    {
        Undefined = 0,      // 未定義
        Verb = 1,           // 動詞-*
        Adjective = 2,      // 形容詞-*
        AdjectivalNoun = 3, // 形状詞-*-*
        Noun = 4,           // 名詞-*-*
        Pronoun = 5,        // 代名詞-*
        Adverb = 6,         // 副詞-*
        Adnominal = 7,      // 連体詞-*
        Conjunction = 8,    // 接続詞
        Suffix = 9,         // 接尾辞
        Prefix = 10,        // 接頭辞
        Interjection = 11,  // 感動詞
        AuxiliaryAdverb = 12, // 助動詞
        PostpositionalParticle = 13, // 助詞
        SupplementarySymbol = 14,   // 補助記号
        /// <summary>
        /// Each value must equal the position of the matching name in Word's category name table,
        /// because Word converts names to these values by index.
        /// </summary>
        Symbol = 15,
    }

    // 音声認識エンジン
    public class Recognition : IDisposable
    {
        unsafe __Recog__* recog;
        unsafe _iobuf* logStream;
        unsafe sbyte* logFile;

        // コールバックに渡す自分自身
        GCHandle self;

        // Pass1の進捗通知
        public event EventHandler<ProgressEventArgs> Pass1Progress;

        // Pass2の認識結果通知
        public event EventHandler<WordEventArgs> Pass2Result;

        /// <summary>
        /// Static, so every instance shares the samples and the read position; Recognize resets
        /// both before each run.
        /// </summary>
        internal static short[] rawdata = null;

        // 現在の音声認識サンプリング番号(スレッドセーフではない)
        internal static int rawdataIndex = 0;

        // recdata/recogの生成。
        public Recognition()
        {
            unsafe
            {
                // The handle keeps this object reachable while the native callbacks hold its
                // pointer, and FreeRecog releases it.
                self = GCHandle.Alloc(this);
                // The path is copied into unmanaged UTF-8 memory for fopen and stays allocated
                // until FreeRecog frees it.
                logFile = (sbyte*)Marshal.StringToCoTaskMemUTF8(Path.Combine(Path.GetTempPath(), "Speech.log"));
                logStream = Module1.fopen(logFile, "w");
                Module1.jlog_set_output(logStream);
                Module1.j_add_option("-charconv", 2, &NativeCallbacks.opt_charconv);
                __Jconf__* jconf = Module1.j_config_load_file_new(Path.Combine(Path.GetDirectoryName(typeof(Recognition).Assembly.Location), "Speech.jconf"));
                if (jconf != null)
                {
                    recog = Module1.j_create_instance_from_jconf(jconf);
                    if (recog == null)
                        Module1.j_jconf_free(jconf);
                }
                // The engine is null here when the config failed to load or creation failed, so
                // the log resources opened above are released before throwing.
                if (recog == null)
                {
                    FreeRecog();
                    throw new RecognitionException("The engine could not be created from Speech.jconf.");
                }
                Module1.j_adin_init_user(recog, &NativeCallbacks.ReadRawdata);
                // Both callbacks receive the handle as a raw pointer so that they can recover this
                // instance.
                Module1.callback_add(recog, Module1.CALLBACK_EVENT_PASS1_FRAME, &NativeCallbacks.OnPass1Frame, (void*)GCHandle.ToIntPtr(self));
                Module1.callback_add(recog, Module1.CALLBACK_RESULT, &NativeCallbacks.OnResult, (void*)GCHandle.ToIntPtr(self));
            }
        }

        // 16kHz・16bit・モノラルの音声を認識する。
        public void Recognize(short[] data)
        {
            rawdata = data;
            rawdataIndex = 0;
            unsafe
            {
                // Logging is pointed back at this instance's stream before each run; the call
                // takes no engine, so another instance may have redirected it since.
                Module1.jlog_set_output(logStream);
                if (Module1.j_open_stream(recog, null) < 0 || Module1.j_recognize_stream(recog) < 0)
                    throw new RecognitionException("The engine failed to recognize the samples.");
            }
        }

        // recdata/recogの解放。
        void FreeRecog()
        {
            unsafe
            {
                // The engine and the log stream are freed independently; either may be null if
                // setup did not create it or an earlier call freed it.
                __Recog__* pRecog = recog;
                recog = null;
                if (pRecog != null)
                    Module1.j_recog_free(pRecog);
                // The engine must not write to the stream once it is closed.
                Module1.jlog_set_output(null);
                _iobuf* pStream = logStream;
                logStream = null;
                if (pStream != null)
                    Module1.fclose(pStream);
                // FreeCoTaskMem does nothing for a null pointer, so this is harmless when the
                // buffer was already freed.
                Marshal.FreeCoTaskMem((IntPtr)logFile);
                logFile = null;
                if (self.IsAllocated)
                    self.Free();
            }
        }

        // Pass1の進捗を通知。
        internal bool RaisePass1ProgressEvent(double progress)
        {
            ProgressEventArgs args = new ProgressEventArgs(progress);
            // Copying the event to a local means the null check and the call use the same delegate
            // even if a subscriber detaches in between.
            EventHandler<ProgressEventArgs> handler = Pass1Progress;
            if (handler != null)
                handler(this, args);
            // Returns the Canceled value as it stands after the subscribers have run, so a
            // subscriber's setting reaches the caller.
            return args.Canceled;
        }

        // Pass2が完了したことを通知
        internal void RaisePass2ResultEvent(Word[] words)
        {
            WordEventArgs args = new WordEventArgs(words);
            EventHandler<WordEventArgs> handler = Pass2Result;
            if (handler != null)
                handler(this, args);
        }

        // 後始末
        protected virtual void Dispose(bool disposing)
        {
            // Only explicit disposal frees the native resources.
            if (disposing)
                FreeRecog(); // リソースを解放
        }

        // 外部から陽に呼ばれる
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
