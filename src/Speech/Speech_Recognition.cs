/*
 * Holds the native callbacks that the recognition engine calls during a run. opt_charconv parses
 * the source and target code pages into the shared from_cp and to_cp. ReadRawdata hands out
 * samples from Recognition.rawdata, advancing the shared rawdataIndex. OnPass1Frame reports the
 * consumed fraction of that index as progress, and OnResult decodes each word with from_cp and
 * adds volume and F0 statistics. Both event callbacks expect their data pointer to be a GCHandle
 * to a Recognition, and ProgressEventArgs carries progress and a cancel flag to handlers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using mylib;
using static mylib.JuliusLib;

using CP = System.UInt32;

namespace Speech
{
    internal static class NativeCallbacks
    {
        // 文字コード変換オプション（入力側と出力側のコードページ）を読み取る
        internal static unsafe byte opt_charconv(__Jconf__* jconf, sbyte** arg, int argnum)
        {
            // Exactly two arguments are required; returning 0 reports a parse failure to the
            // engine.
            if (argnum != 2)
            {
                return 0;
            }

            from_cp = (CP)StrToCp(arg[0]);
            // CP.MaxValue marks a name StrToCp did not recognise, and to_cp is left untouched in
            // that case.
            if (from_cp == CP.MaxValue)
            {
                return 0;
            }

            to_cp = (CP)StrToCp(arg[1]);
            // Returns 1 only when both pages parse; from_cp keeps its new value even if the second
            // one fails.
            return (byte)(to_cp != CP.MaxValue ? 1 : 0);
        }

        // 保持している音声データをエンジンへ渡す（データが尽きたら -1）
        internal static unsafe int ReadRawdata(short* buf, int sampnum)
        {
            short[] data = Recognition.rawdata;
            // -1 tells the engine input has ended, for example when the index reaches 16000 with
            // 16000 samples held.
            if (data.Length <= Recognition.rawdataIndex)
            {
                return -1;
            }

            int count = 0;
            // The index persists across calls, so a final block can be short: with 100 samples
            // left and sampnum 160, it returns 100.
            while (count < sampnum && data.Length > Recognition.rawdataIndex)
            {
                buf[count] = data[Recognition.rawdataIndex];
                count++;
                Recognition.rawdataIndex++;
            }
            return count;
        }

        // Pass1の1フレームごとに進捗を通知し、中止されたらエンジンを止める
        internal static unsafe void OnPass1Frame(__Recog__* recog, void* data)
        {
            // The data pointer must be a GCHandle pointer to the Recognition, or the cast fails.
            Recognition recognition = (Recognition)GCHandle.FromIntPtr((IntPtr)data).Target;
            // With 8000 of 16000 samples consumed, progress is 0.5; a true return means a handler
            // asked to cancel.
            if (recognition.RaisePass1ProgressEvent((double)Recognition.rawdataIndex / Recognition.rawdata.Length))
            {
                Module1.j_request_terminate(recog);
            }
        }

        // 認識結果の単語を作り、韻律を求めて通知する
        internal static unsafe void OnResult(__Recog__* recog, void* data)
        {
            Recognition recognition = (Recognition)GCHandle.FromIntPtr((IntPtr)data).Target;
            // Word names are decoded with the input-side code page from the option.
            Encoding encoding = Encoding.GetEncoding((int)from_cp);
            Word[] words = new Word[recog->word_num];
            // The whole recording is analysed at 16000 Hz, and the analysis is disposed after all
            // words are processed.
            using (Analysis analysis = Analysis.Create(Recognition.rawdata, 16000))
            {
                for (int i = 0; i < words.Length; i++)
                {
                    __Word__* word = &recog->word[i];
                    // 単語名の最後の「+」以降が品詞（例: 今日+キョウ+名詞-普通名詞 の 名詞）
                    string name = encoding.GetString(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)word->wname));
                    string category = name.Contains('+') ? name.Substring(name.LastIndexOf('+') + 1).Split('-')[0] : "";
                    string text = encoding.GetString(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)word->woutput));
                    // 1フレームは 10 ms
                    words[i] = new Word(text, category, word->begin_frame * 0.01, (word->end_frame - word->begin_frame + 1) * 0.01, word->confidence);
                    // With begin frame 100 and end frame 149, the word starts at 1.0 s and lasts
                    // 0.5 s, because the end frame is inclusive.
                    double[] f0 = analysis.F0(words[i].Offset, words[i].Span);
                    double mean = Analysis.Mean(f0);
                    words[i].Volume = analysis.Volume(words[i].Offset, words[i].Span);
                    words[i].F0Mean = mean;
                    // The skewness reuses the mean just computed instead of recomputing it.
                    words[i].F0Skew = Analysis.Skewness(f0, mean);
                }
            }
            // The event fires once, carrying every word of the result.
            recognition.RaisePass2ResultEvent(words);
        }
    }

    /// <summary>
    /// Sent to progress handlers, which can set Canceled to ask for the run to stop.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        // 進捗状況
        private double progress;

        // 残り時間（0 を与えると、残り時間は不明とみなす）
        private TimeSpan timeRemaining;

        // 中止フラグ（初期値: false）
        private bool canceled;

        /// <summary>
        /// progress を取得します。
        /// </summary>
        public double Progress
        {
            get { return progress; }
        }

        /// <summary>
        /// timeRemaining を取得します。
        /// </summary>
        public TimeSpan TimeRemaining
        {
            get { return timeRemaining; }
        }

        /// <summary>
        /// canceled を取得または設定します。
        /// </summary>
        public bool Canceled
        {
            get { return canceled; }
            set { canceled = value; }
        }

        public ProgressEventArgs(double progress, TimeSpan timeRemaining)
        {
            this.progress = progress;
            this.timeRemaining = timeRemaining;
            this.canceled = false;

            // Only debug builds check the range; release builds accept any value.
            System.Diagnostics.Debug.Assert(0.0 <= progress && progress <= 1.0);
        }

        public ProgressEventArgs(double progress)
        {
            this.progress = progress;
            this.timeRemaining = TimeSpan.Zero;
            this.canceled = false;

            System.Diagnostics.Debug.Assert(0.0 <= progress && progress <= 1.0);
        }
    }

}
