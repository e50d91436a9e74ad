// Stand-in for the Direct3D common types and the shader compilers (FXC, DXC) on a machine without a
// GPU: a compile returns a blob made of the source's bytes; nothing is translated, and the only check
// is the first syntax one a compiler makes: brackets outside comments must pair.
using System;
using System.Text;
using SharpGen.Runtime;

namespace Vortice.Direct3D
{
    public enum DriverType { Hardware = 1 }
    public enum FeatureLevel { Level_11_0 = 0xb000, Level_11_1 = 0xb100, Level_12_0 = 0xc000, Level_12_2 = 0xc200 }
    public enum PrimitiveTopology { TriangleStrip = 5 }
}

namespace Vortice.D3DCompiler
{
    [Flags] public enum ShaderFlags { None = 0 }
    [Flags] public enum EffectFlags { None = 0 }

    public static class Compiler
    {
        public static ReadOnlyMemory<byte> Compile(string shaderSource, string entryPoint, string sourceName, string profile,
            ShaderFlags shaderFlags = ShaderFlags.None, EffectFlags effectFlags = EffectFlags.None)
            => SyntaxError(shaderSource) is string error
                ? throw new Exception($"{sourceName}: {error}")
                : Encoding.UTF8.GetBytes(shaderSource);

        /// <summary>A ( [ { without its partner, or a stray closing one, outside // comments; null when they pair.</summary>
        internal static string SyntaxError(string source)
        {
            var open = new System.Collections.Generic.Stack<char>();
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
                    while (i < source.Length && source[i] != '\n') i++;
                else if ("([{".IndexOf(c) >= 0)
                    open.Push(c);
                else if (")]}".IndexOf(c) is int k && k >= 0 && (open.Count == 0 || open.Pop() != "([{"[k]))
                    return $"error X3000: syntax error: unexpected '{c}'";
            }
            return open.Count == 0 ? null : "error X3000: syntax error: unexpected end of file";
        }
    }
}

namespace Vortice.Dxc
{
    public static class Dxc
    {
        public static IDxcUtils CreateDxcUtils() => new IDxcUtils();
        public static T CreateDxcCompiler<T>() where T : ComObject => ComObject.Create<T>();
    }

    public class IDxcBlob : ComObject
    {
        internal byte[] Bytes = Array.Empty<byte>();
        public byte[] AsBytes() => (byte[])Bytes.Clone();
    }

    public class IDxcBlobUtf8 : IDxcBlob { }

    public class IDxcIncludeHandler : ComObject { }

    public class IDxcUtils : ComObject
    {
        public IDxcIncludeHandler CreateDefaultIncludeHandler() => new IDxcIncludeHandler();
    }

    public class IDxcResult : ComObject
    {
        internal byte[] Output;
        internal string Errors;
        public Result GetStatus(out Result status) { status = Errors == null ? Result.Ok : Result.Fail; return status; }
        public IDxcBlob GetResult() => new IDxcBlob { Bytes = Output };
        /// <summary>The compiler's diagnostics; empty after a clean compile.</summary>
        public IDxcBlobUtf8 GetErrorBuffer() => new IDxcBlobUtf8 { Bytes = Encoding.UTF8.GetBytes(Errors ?? "") };
    }

    public class IDxcCompiler3 : ComObject
    {
        public IDxcResult Compile(string source, string[] arguments, IDxcIncludeHandler includeHandler)
            => new IDxcResult { Output = Encoding.UTF8.GetBytes(source), Errors = Vortice.D3DCompiler.Compiler.SyntaxError(source) };
    }
}
