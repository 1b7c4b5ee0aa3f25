// Stand-in for Xamarin.Forms' XamlG build step: for each .xaml (AdditionalFiles) whose root has an x:Class that
// names a partial class, writes the other part of that class: one field per x:Name and InitializeComponent(),
// which loads the embedded XAML onto `this` and looks the fields up in its name scope.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace Xamarin.Forms.XamlG
{
    [Generator(LanguageNames.CSharp)]
    public sealed class XamlGenerator : IIncrementalGenerator
    {
        const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string FormsNs = "http://xamarin.com/schemas/2014/forms";

        static readonly DiagnosticDescriptor TypeNotFound = new DiagnosticDescriptor("XAMLG001",
            "x:Name element type not found",
            "{0}: element <{1}> with x:Name \"{2}\" does not resolve to a type ('{3}'); no field generated",
            "XamlG", DiagnosticSeverity.Error, true);
        static readonly DiagnosticDescriptor Invalid = new DiagnosticDescriptor("XAMLG002",
            "XAML not processed", "{0}: {1}", "XamlG", DiagnosticSeverity.Error, true);

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider
                .Where(f => f.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Select((f, ct) => (f.Path, Text: f.GetText(ct)?.ToString()));
            context.RegisterSourceOutput(files.Collect().Combine(context.CompilationProvider), Execute);
        }

        static void Execute(SourceProductionContext ctx, (ImmutableArray<(string Path, string Text)> Files, Compilation Comp) input)
        {
            var done = new HashSet<string>();
            foreach (var (path, text) in input.Files.OrderBy(f => f.Path, StringComparer.Ordinal))
            {
                try { Generate(ctx, input.Comp, path, text, done); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    var xe = ex as XmlException;
                    ctx.ReportDiagnostic(Diagnostic.Create(Invalid, At(path, xe?.LineNumber ?? 0, xe?.LinePosition ?? 0),
                        System.IO.Path.GetFileName(path), ex.Message));
                }
            }
        }

        static void Generate(SourceProductionContext ctx, Compilation comp, string path, string text, HashSet<string> done)
        {
            if (text == null) return;
            string file = System.IO.Path.GetFileName(path);
            var root = XDocument.Parse(text, LoadOptions.SetLineInfo).Root;
            string cls = ((string)root?.Attribute(XName.Get("Class", XNs)))?.Trim();
            if (string.IsNullOrEmpty(cls)) return;
            var type = comp.GetTypeByMetadataName(cls);
            // Not in the build, or not partial (e.g. VTA_WebPage loads its XAML itself): nothing to add.
            if (type == null || type.ContainingType != null || !type.DeclaringSyntaxReferences.Any(r =>
                    r.GetSyntax(ctx.CancellationToken) is TypeDeclarationSyntax t && t.Modifiers.Any(SyntaxKind.PartialKeyword)))
                return;
            if (!done.Add(cls))
            {
                ctx.ReportDiagnostic(Diagnostic.Create(Invalid, At(path, root), file, "x:Class \"" + cls + "\" is used by another .xaml too"));
                return;
            }

            // Members written by hand (any part of the class, or a base class) win over generated fields.
            var taken = new HashSet<string>();
            for (var t = type; t != null; t = t.BaseType)
                foreach (var m in t.GetMembers()) taken.Add(m.Name);

            var fields = new List<(string Modifier, string Type, string Name)>();
            foreach (var el in root.DescendantsAndSelf())
            {
                string name = (string)el.Attribute(XName.Get("Name", XNs));
                if (name == null) continue;
                // Names inside templates and styles belong to the template's own name scope.
                if (el.Ancestors().Any(a => a.Name.LocalName == "DataTemplate" || a.Name.LocalName == "ControlTemplate" || a.Name.LocalName == "Style"))
                    continue;
                if (!SyntaxFacts.IsValidIdentifier(name))
                {
                    ctx.ReportDiagnostic(Diagnostic.Create(Invalid, At(path, el), file, "x:Name \"" + name + "\" is not a valid identifier"));
                    continue;
                }
                if (!taken.Add(name)) continue;

                string ns = el.Name.NamespaceName, clr;
                if (ns == FormsNs) clr = "Xamarin.Forms";
                else if (ns == XNs) clr = "System";
                else if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal)) clr = ns.Substring(14).Split(';')[0].Trim();
                else if (ns.StartsWith("using:", StringComparison.Ordinal)) clr = ns.Substring(6).Trim();
                else clr = null;
                string metadataName = clr == null ? null : clr.Length == 0 ? el.Name.LocalName : clr + "." + el.Name.LocalName;
                var fieldType = metadataName == null ? null : comp.GetTypeByMetadataName(metadataName);
                if (fieldType == null)
                {
                    var prefix = el.GetPrefixOfNamespace(el.Name.Namespace);
                    ctx.ReportDiagnostic(Diagnostic.Create(TypeNotFound, At(path, el), file,
                        string.IsNullOrEmpty(prefix) ? el.Name.LocalName : prefix + ":" + el.Name.LocalName, name, metadataName ?? ns));
                    continue;
                }

                string modifier = ((string)el.Attribute(XName.Get("FieldModifier", XNs)) ?? "private").Trim().ToLowerInvariant();
                if (modifier == "notpublic") modifier = "internal";
                if (modifier != "public" && modifier != "internal" && modifier != "protected") modifier = "private";
                string id = SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None ? "@" + name : name;
                fields.Add((modifier, fieldType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat), id));
            }

            bool ownInit = type.GetMembers("InitializeComponent").Any(m => m.Kind == SymbolKind.Method);
            if (fields.Count == 0 && ownInit) return;

            string ind = type.ContainingNamespace.IsGlobalNamespace ? "" : "    ";
            var sb = new StringBuilder();
            sb.AppendLine("// <auto-generated/>");
            sb.AppendLine("// Generated by the XamlG stand-in from " + file);
            sb.AppendLine("#nullable disable");
            if (ind.Length > 0) sb.AppendLine("namespace " + type.ContainingNamespace.ToDisplayString()).AppendLine("{");
            sb.AppendLine(ind + "partial class " + type.Name).AppendLine(ind + "{");
            foreach (var f in fields)
                sb.AppendLine(ind + "    " + f.Modifier + " " + f.Type + " " + f.Name + ";");
            if (!ownInit)
            {
                if (fields.Count > 0) sb.AppendLine();
                sb.AppendLine(ind + "    private void InitializeComponent()").AppendLine(ind + "    {");
                sb.AppendLine(ind + "        global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof("
                    + type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + "));");
                foreach (var f in fields)
                    sb.AppendLine(ind + "        " + f.Name + " = global::Xamarin.Forms.NameScopeExtensions.FindByName<" + f.Type
                        + ">(this, \"" + f.Name.TrimStart('@') + "\");");
                sb.AppendLine(ind + "    }");
            }
            sb.AppendLine(ind + "}");
            if (ind.Length > 0) sb.AppendLine("}");
            ctx.AddSource(cls + ".xaml.g.cs", SourceText.From(sb.ToString(), Encoding.UTF8));
        }

        static Location At(string path, IXmlLineInfo info) => At(path, info.LineNumber, info.LinePosition);

        static Location At(string path, int line, int column)
        {
            var pos = new LinePosition(Math.Max(0, line - 1), Math.Max(0, column - 1));
            return Location.Create(path, default, new LinePositionSpan(pos, pos));
        }
    }
}
