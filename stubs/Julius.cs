// Stand-in for the Julius speech recognition engine, which no registry serves. It holds only the
// Julius calls that Recognition makes, under Julius's names, and hands the recognition itself on
// to PocketSphinx (Debian's libpocketsphinx3 and libsphinxbase3, the model of pocketsphinx-en-us).
// - j_config_load_file_new reads the jconf file: an option added with j_add_option goes to its
//   callback, every other argument to PocketSphinx's argument parser.
// - Audio comes only from the read function given to j_adin_init_user, one 10 ms frame (160
//   samples at 16 kHz) at a time until it returns -1. The pass-1 frame callback runs after each
//   frame, and j_request_terminate stops the stream with no result.
// - At the end of the stream the result callback reads the words from __Recog__: fillers and
//   silences such as <s>, <sil> and [SPEECH] are left out, and the alternate pronunciation mark of
//   PocketSphinx is dropped from the output (or(2) is or).
// - The engine log goes to the FILE given to jlog_set_output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

/// <summary>
/// The engine configuration: the PocketSphinx arguments, argv[0] the program name.
/// </summary>
internal unsafe struct __Jconf__
{
    public int argc;

    public sbyte** argv;
}

/// <summary>
/// One recognized word: its output bytes, its dictionary name, its first and last frame and its
/// confidence from 0 to 1.
/// </summary>
internal unsafe struct __Word__
{
    public sbyte* woutput;

    public sbyte* wname;

    public int begin_frame;

    public int end_frame;

    public float confidence;
}

/// <summary>
/// An engine instance, with its callbacks and, while the result callback runs, its words.
/// </summary>
internal unsafe struct __Recog__
{
    public __Jconf__* jconf;

    public void* ps;

    public delegate*<short*, int, int> read;

    public delegate*<__Recog__*, void*, void> pass1_frame;

    public void* pass1_frame_data;

    public delegate*<__Recog__*, void*, void> result;

    public void* result_data;

    public int terminate;

    public int word_num;

    public __Word__* word;
}

internal partial class Module1
{
    internal const int CALLBACK_EVENT_PASS1_FRAME = 0;

    internal const int CALLBACK_RESULT = 1;

    // One frame of 10 ms at 16 kHz.
    const int FrameSamples = 160;

    // The options added with j_add_option: their argument count and callback.
    static Dictionary<string, (int argnum, IntPtr func)> options = new Dictionary<string, (int argnum, IntPtr func)>();

    internal unsafe static void j_add_option(string fmt, int argnum, delegate*<__Jconf__*, sbyte**, int, byte> func)
    {
        options[fmt] = (argnum, (IntPtr)func);
    }

    /// <summary>
    /// Reads the arguments of a jconf file, # starting a comment. Returns null when the file
    /// cannot be read or an option's callback refuses its arguments.
    /// </summary>
    internal unsafe static __Jconf__* j_config_load_file_new(string filename)
    {
        string[] tokens;
        try
        {
            tokens = Regex.Replace(File.ReadAllText(filename), "#.*", "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }
        catch (IOException)
        {
            return null;
        }
        __Jconf__* jconf = (__Jconf__*)NativeMemory.Alloc((nuint)sizeof(__Jconf__));
        jconf->argv = (sbyte**)NativeMemory.Alloc((nuint)(tokens.Length + 1), (nuint)sizeof(sbyte*));
        jconf->argv[0] = (sbyte*)Marshal.StringToCoTaskMemUTF8("julius");
        for (int i = 0; i < tokens.Length; i++)
        {
            jconf->argv[i + 1] = (sbyte*)Marshal.StringToCoTaskMemUTF8(tokens[i]);
        }
        // The options' own arguments are handed to their callbacks and freed; the rest move down
        // to form PocketSphinx's arguments.
        jconf->argc = 1;
        bool accepted = true;
        for (int i = 1; i <= tokens.Length; i++)
        {
            (int argnum, IntPtr func) option;
            if (!options.TryGetValue(tokens[i - 1], out option))
            {
                jconf->argv[jconf->argc++] = jconf->argv[i];
                continue;
            }
            int argnum = MyMinInt(option.argnum, tokens.Length - i);
            accepted = accepted && ((delegate*<__Jconf__*, sbyte**, int, byte>)option.func)(jconf, jconf->argv + i + 1, argnum) != 0;
            for (int k = i; k <= i + argnum; k++)
            {
                Marshal.FreeCoTaskMem((IntPtr)jconf->argv[k]);
            }
            i += argnum;
        }
        if (!accepted)
        {
            j_jconf_free(jconf);
            return null;
        }
        return jconf;
    }

    internal unsafe static void j_jconf_free(__Jconf__* jconf)
    {
        for (int i = 0; i < jconf->argc; i++)
        {
            Marshal.FreeCoTaskMem((IntPtr)jconf->argv[i]);
        }
        NativeMemory.Free(jconf->argv);
        NativeMemory.Free(jconf);
    }

    /// <summary>
    /// Creates the decoder from the configuration, which it keeps and j_recog_free frees. Returns
    /// null when PocketSphinx refuses an argument or cannot load a model.
    /// </summary>
    internal unsafe static __Recog__* j_create_instance_from_jconf(__Jconf__* jconf)
    {
        void* config = cmd_ln_parse_r(null, ps_args(), jconf->argc, jconf->argv, 1);
        if (config == null)
        {
            return null;
        }
        void* ps = ps_init(config);
        // The decoder holds its own reference to the configuration.
        cmd_ln_free_r(config);
        if (ps == null)
        {
            return null;
        }
        __Recog__* recog = (__Recog__*)NativeMemory.AllocZeroed((nuint)sizeof(__Recog__));
        recog->jconf = jconf;
        recog->ps = ps;
        return recog;
    }

    internal unsafe static void j_recog_free(__Recog__* recog)
    {
        ps_free(recog->ps);
        j_jconf_free(recog->jconf);
        NativeMemory.Free(recog);
    }

    internal unsafe static void jlog_set_output(_iobuf* fp)
    {
        err_set_logfp(fp);
    }

    internal unsafe static void j_adin_init_user(__Recog__* recog, delegate*<short*, int, int> read)
    {
        recog->read = read;
    }

    /// <summary>
    /// Sets the callback of CALLBACK_EVENT_PASS1_FRAME or CALLBACK_RESULT and returns its code, or
    /// -1 for any other code.
    /// </summary>
    internal unsafe static int callback_add(__Recog__* recog, int code, delegate*<__Recog__*, void*, void> func, void* data)
    {
        if (code == CALLBACK_EVENT_PASS1_FRAME)
        {
            recog->pass1_frame = func;
            recog->pass1_frame_data = data;
        }
        else if (code == CALLBACK_RESULT)
        {
            recog->result = func;
            recog->result_data = data;
        }
        else
        {
            return -1;
        }
        return code;
    }

    internal unsafe static void j_request_terminate(__Recog__* recog)
    {
        recog->terminate = 1;
    }

    /// <summary>
    /// Starts an utterance; audio comes from the read function, so file_or_dev_name is not read.
    /// Returns 0, or -1 on error.
    /// </summary>
    internal unsafe static int j_open_stream(__Recog__* recog, sbyte* file_or_dev_name)
    {
        recog->terminate = 0;
        return ps_start_utt(recog->ps) < 0 ? -1 : 0;
    }

    /// <summary>
    /// Decodes the stream to its end, or until terminated, and then calls the result callback.
    /// Returns 0, or -1 on error.
    /// </summary>
    internal unsafe static int j_recognize_stream(__Recog__* recog)
    {
        short* buf = stackalloc short[FrameSamples];
        int sampnum;
        while ((sampnum = recog->read(buf, FrameSamples)) >= 0)
        {
            if (ps_process_raw(recog->ps, buf, (nuint)sampnum, 0, 0) < 0)
            {
                ps_end_utt(recog->ps);
                return -1;
            }
            if (recog->pass1_frame != null)
            {
                recog->pass1_frame(recog, recog->pass1_frame_data);
            }
            if (recog->terminate != 0)
            {
                ps_end_utt(recog->ps);
                return 0;
            }
        }
        if (ps_end_utt(recog->ps) < 0)
        {
            return -1;
        }
        List<__Word__> words = new List<__Word__>();
        for (void* seg = ps_seg_iter(recog->ps); seg != null; seg = ps_seg_next(seg))
        {
            __Word__ word;
            word.wname = ps_seg_word(seg);
            if (word.wname[0] == '<' || word.wname[0] == '[')
            {
                continue;
            }
            ReadOnlySpan<byte> output = MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)word.wname);
            int mark = output.LastIndexOf((byte)'(');
            if (mark > 0 && output[output.Length - 1] == ')')
            {
                output = output.Slice(0, mark);
            }
            word.woutput = (sbyte*)NativeMemory.AllocZeroed((nuint)output.Length + 1);
            output.CopyTo(new Span<byte>(word.woutput, output.Length));
            ps_seg_frames(seg, &word.begin_frame, &word.end_frame);
            int acoustic, language, backoff;
            word.confidence = (float)logmath_exp(ps_get_logmath(recog->ps), ps_seg_prob(seg, &acoustic, &language, &backoff));
            words.Add(word);
        }
        fixed (__Word__* word = words.ToArray())
        {
            recog->word = word;
            recog->word_num = words.Count;
            if (recog->result != null)
            {
                recog->result(recog, recog->result_data);
            }
            recog->word = null;
            recog->word_num = 0;
            for (int i = 0; i < words.Count; i++)
            {
                NativeMemory.Free(word[i].woutput);
            }
        }
        return 0;
    }

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe void* ps_args();

    [DllImport("libsphinxbase.so.3")]
    static extern unsafe void* cmd_ln_parse_r(void* inout_cmdln, void* defn, int argc, sbyte** argv, int strict);

    [DllImport("libsphinxbase.so.3")]
    static extern unsafe int cmd_ln_free_r(void* cmdln);

    [DllImport("libsphinxbase.so.3")]
    static extern unsafe void err_set_logfp(_iobuf* stream);

    [DllImport("libsphinxbase.so.3")]
    static extern unsafe double logmath_exp(void* lmath, int logb_p);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe void* ps_init(void* config);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe int ps_free(void* ps);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe void* ps_get_logmath(void* ps);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe int ps_start_utt(void* ps);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe int ps_process_raw(void* ps, short* data, nuint n_samples, int no_search, int full_utt);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe int ps_end_utt(void* ps);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe void* ps_seg_iter(void* ps);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe void* ps_seg_next(void* seg);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe sbyte* ps_seg_word(void* seg);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe void ps_seg_frames(void* seg, int* out_sf, int* out_ef);

    [DllImport("libpocketsphinx.so.3")]
    static extern unsafe int ps_seg_prob(void* seg, int* out_ascr, int* out_lscr, int* out_lback);
}
