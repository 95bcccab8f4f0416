using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using IXNORIA;
using Xunit;

namespace NorvoLia.Tests
{
    public class ComponentsTabTests
    {
        private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;

        // The Components tab as BuildTabComponents lays it out, fed with DependencyChecker's own results.
        [Fact]
        public void DependencyResultsReachTheirRowsAndTheCount()
        {
            var form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            var content = typeof(MainForm).GetField("pnlContentArea", Instance);
            content.SetValue(form, System.Activator.CreateInstance(content.FieldType));
            typeof(MainForm).GetMethod("BuildTabComponents", Instance).Invoke(form, null);
            var tab = (Control)typeof(MainForm).GetField("pnlTabComponents", Instance).GetValue(form);
            string Text(string name) => (typeof(MainForm).GetField(name, Instance)?.GetValue(form) as Control ?? tab.Controls.Find(name, true)[0]).Text;
            void Apply(List<DependencyChecker.DepResult> results) => typeof(MainForm).GetMethod("ApplyDependencyResultsToUi", Instance).Invoke(form, new object[] { results });

            var results = new List<DependencyChecker.DepResult> { DependencyChecker.CheckNet48(), DependencyChecker.CheckDirectX9(), DependencyChecker.CheckVCppRedist() };
            results.ForEach(r => r.Status = DependencyChecker.DepStatus.Missing);
            results[1].Status = DependencyChecker.DepStatus.Error;
            Apply(results);
            Assert.Equal("Falta", Text("dependency-status-NET48"));
            Assert.Equal("No se pudo reparar", Text("dependency-status-DX9"));
            Assert.Equal("0/3", Text("lblDependencyCount"));
            Assert.Equal("REVISAR", Text("lblDependencySummary"));

            results.ForEach(r => r.Status = DependencyChecker.DepStatus.Installed);
            Apply(results);
            foreach (string key in new[] { "NET48", "VCPP", "DX9" }) Assert.Equal("Listo", Text("dependency-status-" + key));
            Assert.Equal("3/3", Text("lblDependencyCount"));
            Assert.Equal("LISTOS", Text("lblDependencySummary"));
        }
    }
}
