using System;
using System.ComponentModel;
using System.Diagnostics.Contracts;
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
        Symbol = 15,
    }

    // 音声認識エンジン
    public class Recognition : IDisposable
    {
        unsafe __Recog__* recog;
        unsafe _iobuf* logStream;
        unsafe sbyte* logFile;

        // Pass1の進捗通知
        public event EventHandler<ProgressEventArgs> Pass1Progress;

        // Pass2の認識結果通知
        public event EventHandler<WordEventArgs> Pass2Result;

        /// <summary>
        /// Shared by every instance, so concurrent recognitions would overwrite each other's
        /// samples.
        /// </summary>
        internal static short[] rawdata = null;

        // 現在の音声認識サンプリング番号(スレッドセーフではない)
        internal static int rawdataIndex = 0;

        // recdata/recogの生成。
        public Recognition()
        {
        }

        // recdata/recogの解放。
        void FreeRecog()
        {
            unsafe
            {
                // The engine and the log stream are freed independently; either may be null if
                // setup did not create it.
                __Recog__* pRecog = recog;
                if (pRecog != null)
                    Module1.j_recog_free(pRecog);
                _iobuf* pStream = logStream;
                if (pStream != null)
                    Module1.fclose(pStream);
            }
        }

        // Pass1の進捗を通知。
        internal bool RaisePass1ProgressEvent(double progress)
        {
            // Progress is reported as a fraction or a percentage the handler can read; the handler
            // cancels Pass1 by setting Canceled on these args.
            ProgressEventArgs args = new ProgressEventArgs(progress);
            // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            EventHandler<ProgressEventArgs> handler = Pass1Progress;
            if (handler != null)
                handler(this, args);
            // With no subscriber, Canceled keeps its initial value, so recognition is not
            // cancelled by default.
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
            // Native resources are freed only on the explicit Dispose path; there is no finalizer
            // here that calls Dispose(false).
            if (disposing)
                FreeRecog(); // リソースを解放
        }

        // 外部から陽に呼ばれる
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after the native handles are freed keeps any subclass
            // finalizer from running cleanup twice.
            GC.SuppressFinalize(this);
        }
    }
}
