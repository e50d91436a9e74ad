// Stand-in for the Direct3D common types and the shader compilers (FXC, DXC) on a machine without a
// GPU: a compile returns a blob made of the source's bytes; nothing is checked or translated.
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
            => Encoding.UTF8.GetBytes(shaderSource);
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
        public Result GetStatus(out Result status) { status = Result.Ok; return Result.Ok; }
        public IDxcBlob GetResult() => new IDxcBlob { Bytes = Output };
        /// <summary>No diagnostics: an empty buffer.</summary>
        public IDxcBlobUtf8 GetErrorBuffer() => new IDxcBlobUtf8();
    }

    public class IDxcCompiler3 : ComObject
    {
        public IDxcResult Compile(string source, string[] arguments, IDxcIncludeHandler includeHandler)
            => new IDxcResult { Output = Encoding.UTF8.GetBytes(source) };
    }
}
