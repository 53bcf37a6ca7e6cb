/*
 * The rest of SpellChecker: Checker creates the system's en-US spell checker through the
 * ISpellCheckerFactory COM class once per thread, and IsWord asks it whether a word has any
 * spelling error. The COM calls go straight through each interface's method table.
 */
using System;
using System.Runtime.InteropServices;

namespace FenneFen;

internal static partial class SpellChecker
{
    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid classId, IntPtr outer, uint context, ref Guid interfaceId, out IntPtr made);

    /// <summary>The checker for this thread, or zero when none can be had. Only the first call tries.</summary>
    private static unsafe IntPtr Checker()
    {
        if (tried) return checker;
        tried = true;
        var classId = FactoryClass;
        var interfaceId = FactoryInterface;
        // 1 = CLSCTX_INPROC_SERVER.
        if (CoCreateInstance(ref classId, IntPtr.Zero, 1, ref interfaceId, out var factory) != 0 || factory == IntPtr.Zero)
            return IntPtr.Zero;
        var language = Marshal.StringToCoTaskMemUni("en-US");
        try
        {
            IntPtr made;
            // CreateSpellChecker is slot 5 of ISpellCheckerFactory, after IUnknown's three,
            // SupportedLanguages and IsSupported.
            var create = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)(*(IntPtr**)factory)[5];
            if (create(factory, language, &made) == 0) checker = made;
        }
        finally
        {
            Marshal.FreeCoTaskMem(language);
            Marshal.Release(factory);
        }
        return checker;
    }

    /// <summary>
    /// True when the checker reports no error in the word. Without a checker no word is known.
    /// </summary>
    public static unsafe bool IsWord(string word)
    {
        var spell = Checker();
        if (spell == IntPtr.Zero || string.IsNullOrWhiteSpace(word)) return false;
        var text = Marshal.StringToCoTaskMemUni(word);
        try
        {
            IntPtr errors;
            // Check is slot 4 of ISpellChecker.
            var check = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)(*(IntPtr**)spell)[4];
            if (check(spell, text, &errors) != 0 || errors == IntPtr.Zero) return false;
            try
            {
                IntPtr error;
                // Next is slot 3 of IEnumSpellingError; S_FALSE (1) means there is no error.
                var next = (delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)(*(IntPtr**)errors)[3];
                var found = next(errors, &error);
                if (found == 0 && error != IntPtr.Zero) Marshal.Release(error);
                return found == 1;
            }
            finally
            {
                Marshal.Release(errors);
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(text);
        }
    }
}
