using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace MineRex
{
  /// <summary>Compiles script source at run time through Roslyn (CodeDOM compiling does not exist on .NET 10) and
  /// returns CodeDOM's CompilerResults: the errors with their line and text, and the loaded assembly.</summary>
  public static class Scripting
  {
    public enum Languages
    {
      CSharp
    }

    #region CompileScript
    /// <summary>Compiles the source against the given assemblies and the running framework.</summary>
    public static CompilerResults CompileScript(string source, string[] references, Languages language)
    {
      // The framework the program runs on (its trusted assemblies), plus the caller's, each file once
      string tpa = (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string) ?? "";
      // Keyed by file name, so a caller's reference replaces a framework assembly of the same name
      // and no assembly is referenced twice. Paths that do not exist are skipped.
      var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (string p in tpa.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries).Concat(references ?? new string[0]))
        if (File.Exists(p))
          paths[Path.GetFileName(p)] = p;

      // A new name on each call, so assemblies compiled in one run never share an identity.
      CSharpCompilation compilation = CSharpCompilation.Create("Script" + Guid.NewGuid().ToString("N"),
        new[] { CSharpSyntaxTree.ParseText(source) },
        paths.Values.Select(p => MetadataReference.CreateFromFile(p)),
        new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

      CompilerResults results = new CompilerResults(null);
      using (MemoryStream ms = new MemoryStream())
      {
        var emit = compilation.Emit(ms);
        // Only errors are returned; warnings are dropped. Roslyn counts lines and columns from 0
        // and CompilerError counts from 1, hence the +1.
        foreach (Diagnostic d in emit.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
        {
          var pos = d.Location.GetLineSpan().StartLinePosition;
          results.Errors.Add(new CompilerError("", pos.Line + 1, pos.Character + 1, d.Id, d.GetMessage()));
        }
        // Loaded from the bytes, so no file is written. When the compile fails, CompiledAssembly
        // stays null.
        if (emit.Success)
          results.CompiledAssembly = Assembly.Load(ms.ToArray());
      }
      return results;
    }
    #endregion
  }
}
