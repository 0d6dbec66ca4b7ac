using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

[assembly: System.Windows.Media.DisableDpiAwareness]

namespace Suite.Tests.HangarControl.Bindings;

/// <summary>
/// Loading a view class (a UserControl or Window) loads WPF's PresentationCore, whose start-up
/// calls its Windows-only DirectWrite helper assembly (DirectWriteForwarder) to load the native
/// DirectWrite library. The test host answers that one assembly with a stand-in whose loader does
/// nothing, so the static methods of view classes can run here; no window, control or brush is ever
/// created in a test.
/// </summary>
internal static class ViewTypesInTestHost
{
    [ModuleInitializer]
    internal static void Register()
    {
        AssemblyLoadContext.Default.Resolving += (context, name) =>
            name.Name == "DirectWriteForwarder" ? context.LoadFromStream(new MemoryStream(StandIn())) : null;
        // The same start-up makes the process DPI-aware (a Windows call) unless the program opts
        // out, as this assembly does; it runs once here with this assembly standing as the program.
        var setEntry = typeof(Assembly).GetMethod("SetEntryAssembly")!;
        var entry = Assembly.GetEntryAssembly();
        setEntry.Invoke(null, new object?[] { typeof(ViewTypesInTestHost).Assembly });
        try { StartPresentationCore(); }
        finally { setEntry.Invoke(null, new object?[] { entry }); }
    }

    // Apart, so that compiling Register doesn't start PresentationCore before the handler is in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void StartPresentationCore() =>
        RuntimeHelpers.RunModuleConstructor(typeof(System.Windows.UIElement).Module.ModuleHandle);

    /// <summary>An assembly holding only MS.Internal.NativeWPFDLLLoader.LoadDwrite(), which returns at once.</summary>
    private static byte[] StandIn()
    {
        var md = new MetadataBuilder();
        md.AddModule(0, md.GetOrAddString("DirectWriteForwarder.dll"), md.GetOrAddGuid(Guid.NewGuid()), default, default);
        md.AddAssembly(md.GetOrAddString("DirectWriteForwarder"), new Version(8, 0, 0, 0), default, default, default, AssemblyHashAlgorithm.None);
        var runtime = md.AddAssemblyReference(md.GetOrAddString("System.Runtime"), new Version(8, 0, 0, 0), default,
            md.GetOrAddBlob(new byte[] { 0xb0, 0x3f, 0x5f, 0x7f, 0x11, 0xd5, 0x0a, 0x3a }), default, default);
        var obj = md.AddTypeReference(runtime, md.GetOrAddString("System"), md.GetOrAddString("Object"));

        var il = new BlobBuilder();
        var ret = new InstructionEncoder(new BlobBuilder());
        ret.OpCode(ILOpCode.Ret);
        int body = new MethodBodyStreamEncoder(il).AddMethodBody(ret);
        var signature = new BlobBuilder();
        new BlobEncoder(signature).MethodSignature().Parameters(0, r => r.Void(), _ => { });

        md.AddTypeDefinition(default, default, md.GetOrAddString("<Module>"), default,
            MetadataTokens.FieldDefinitionHandle(1), MetadataTokens.MethodDefinitionHandle(1));
        var load = md.AddMethodDefinition(MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.HideBySig,
            MethodImplAttributes.IL, md.GetOrAddString("LoadDwrite"), md.GetOrAddBlob(signature), body, default);
        md.AddTypeDefinition(TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed,
            md.GetOrAddString("MS.Internal"), md.GetOrAddString("NativeWPFDLLLoader"), obj,
            MetadataTokens.FieldDefinitionHandle(1), load);

        var image = new BlobBuilder();
        new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(md), il).Serialize(image);
        return image.ToArray();
    }
}
