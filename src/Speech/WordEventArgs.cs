/*
 * Carries the word array of a finished recognition to Pass2Result subscribers; the array is stored
 * as given, not copied.
 */
using System;

namespace Speech
{
    // 音声認識完了時のイベントハンドラ(Pass2Result)に渡される情報
    public class WordEventArgs : EventArgs
    {
        private Word[] words;

        public Word[] Words
        {
            get { return this.words; }
        }

        public WordEventArgs(Word[] words)
        {
            this.words = words;
        }

        private WordEventArgs()
        {
        }
    }
}
