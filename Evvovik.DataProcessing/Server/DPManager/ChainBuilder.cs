/*
 * Turns a chain XML document into ChainNode objects: each Component element becomes a node holding
 * a new instance of the class its Type attribute names, plus its Params element and the names in
 * its comma-separated Next attribute. A type is looked up first among assemblies already loaded in
 * the AppDomain, and only then among DLLs under CatalogPath. A class counts only if it carries
 * DPComponentAttribute itself. Build throws when a type cannot be found or a Next entry names no
 * component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Evvovik.DataProcessing.Base.ComponentTypes;

namespace Evvovik.DataProcessing.Server.DPManager
{
    /// <summary>One component of a chain, with its parameters and successors' names.</summary>
    public class ChainNode
    {
        public string Name { get; set; }
        public IDPComponent Component { get; set; }
        public XElement Params { get; set; }
        /// <summary>
        /// Successor names in attribute order, trimmed; empty when the element has no Next
        /// attribute.
        /// </summary>
        public List<string> Next { get; set; }
    }

    /// <summary>
    /// Builds the components of a chain file. A component's Type is the full name of a class
    /// with [DPComponent], found in the loaded assemblies or in a *.dll under CatalogPath.
    /// </summary>
    public class ChainBuilder
    {
        public string CatalogPath { get; set; }

        public List<ChainNode> Build(XDocument chain)
        {
            // Each element gets its own instance, made with the type's parameterless constructor;
            // a type that is not an IDPComponent fails the cast with InvalidCastException.
            var nodes = chain.Root.Elements("Component").Select(e => new ChainNode
            {
                Name = (string)e.Attribute("Name"),
                Component = (IDPComponent)Activator.CreateInstance(FindType((string)e.Attribute("Type"))),
                Params = e.Element("Params") ?? new XElement("Params"),
                Next = ((string)e.Attribute("Next") ?? string.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList()
            }).ToList();
            // Example: A with Next="B, C" and only A and B defined gives unknown "C", and nothing
            // is returned.
            var unknown = nodes.SelectMany(n => n.Next).FirstOrDefault(n => nodes.All(o => o.Name != n));
            if (unknown != null)
                throw new InvalidDataException(string.Format("Chain names unknown component '{0}'", unknown));
            return nodes;
        }

        private Type FindType(string typeName)
        {
            var type = FindIn(AppDomain.CurrentDomain.GetAssemblies(), typeName);
            if (type == null && !string.IsNullOrEmpty(CatalogPath) && Directory.Exists(CatalogPath))
            {
                // Select is lazy, so DLLs are loaded one at a time only until a match turns up;
                // TryLoad skips files that are not .NET assemblies.
                var assemblies = Directory.GetFiles(CatalogPath, "*.dll", SearchOption.AllDirectories)
                    .Select(TryLoad).Where(a => a != null);
                type = FindIn(assemblies, typeName);
            }
            if (type == null)
                throw new TypeLoadException(string.Format("No component of type '{0}' found", typeName));
            return type;
        }

        private static Type FindIn(IEnumerable<Assembly> assemblies, string typeName)
        {
            // A class with the right name but without the attribute is passed over, and the search
            // goes on in the next assembly.
            return assemblies.Select(a => a.GetType(typeName, false))
                .FirstOrDefault(t => t != null && t.GetCustomAttributes(typeof(DPComponentAttribute), false).Any());
        }

        private static Assembly TryLoad(string path)
        {
            try
            {
                return Assembly.LoadFrom(path);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }
    }
}
