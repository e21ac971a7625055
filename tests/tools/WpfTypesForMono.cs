// Test-only tool (Mono): writes type-only copies of WPF reference assemblies that Mono can load.
// Mono's WindowsBase lacks many internal types that PresentationCore/PresentationFramework name in
// fields, interfaces and signatures, so a class deriving from Window (MainWindow) fails to load.
// This drops those members and the ReferenceAssembly marker, and gives every member a body that
// does nothing and returns the default, so Application.Current is null as without a running WPF.
// Usage: mono WpfTypesForMono.exe <reference dir> <out dir> <assembly name>...
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class WpfTypesForMono
{
    private static HashSet<string> _windowsBase;

    private static bool Missing(TypeReference type)
    {
        if (type == null)
            return false;
        var generic = type as GenericInstanceType;
        if (generic != null)
            return Missing(generic.ElementType) || generic.GenericArguments.Any(Missing);
        var specification = type as TypeSpecification;
        if (specification != null)
            return Missing(specification.ElementType);
        return !type.IsGenericParameter && type.Scope != null && type.Scope.Name == "WindowsBase" && !_windowsBase.Contains(type.FullName);
    }

    private static void Strip(TypeDefinition type)
    {
        foreach (var field in type.Fields.Where(f => Missing(f.FieldType)).ToList())
            type.Fields.Remove(field);
        foreach (var iface in type.Interfaces.Where(i => Missing(i.InterfaceType)).ToList())
            type.Interfaces.Remove(iface);
        foreach (var method in type.Methods.Where(m => Missing(m.ReturnType) || m.Parameters.Any(p => Missing(p.ParameterType)) || m.Overrides.Any(o => Missing(o.DeclaringType))).ToList())
        {
            foreach (var property in type.Properties.Where(p => p.GetMethod == method || p.SetMethod == method).ToList())
                type.Properties.Remove(property);
            foreach (var e in type.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method).ToList())
                type.Events.Remove(e);
            type.Methods.Remove(method);
        }
        foreach (var method in type.Methods.Where(m => m.HasBody && m.Body.CodeSize == 0))
            ReturnDefault(method);
        foreach (var nested in type.NestedTypes)
            Strip(nested);
    }

    private static void ReturnDefault(MethodDefinition method)
    {
        method.Body = new MethodBody(method);
        var il = method.Body.GetILProcessor();
        var returnType = method.ReturnType;
        if (returnType.MetadataType != MetadataType.Void)
        {
            var result = new VariableDefinition(returnType);
            method.Body.Variables.Add(result);
            method.Body.InitLocals = true;
            il.Emit(OpCodes.Ldloc, result);
        }
        il.Emit(OpCodes.Ret);
    }

    private static void Main(string[] args)
    {
        _windowsBase = new HashSet<string>(AssemblyDefinition.ReadAssembly(typeof(System.Windows.Threading.Dispatcher).Assembly.Location).MainModule.GetTypes().Select(t => t.FullName));
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(args[0]);
        foreach (string name in args.Skip(2))
        {
            var module = ModuleDefinition.ReadModule(System.IO.Path.Combine(args[0], name + ".dll"), new ReaderParameters {AssemblyResolver = resolver});
            foreach (var type in module.Types)
                Strip(type);
            foreach (var marker in module.Assembly.CustomAttributes.Where(a => a.AttributeType.Name == "ReferenceAssemblyAttribute").ToList())
                module.Assembly.CustomAttributes.Remove(marker);
            module.Write(System.IO.Path.Combine(args[1], name + ".dll"));
        }
    }
}
