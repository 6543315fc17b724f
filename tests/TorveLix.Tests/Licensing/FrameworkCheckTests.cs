using System.Reflection;
using System.Text.Json;
using Xunit;

namespace TorveLix.Tests.Licensing
{
    public class FrameworkCheckTests
    {
        private static readonly string Dir = AppContext.BaseDirectory;
        private static readonly string Contract = Path.Combine(Dir, "EntityContract.json");

        private static string Run(string contractFile)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try { Assembly.Load("FrameworkCheck").EntryPoint.Invoke(null, new object[] { new[] { Path.Combine(Dir, "TorveLix.Entity.dll"), contractFile } }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { Console.SetOut(previous); }
            return output.ToString();
        }

        private static string Changed(Action<Dictionary<string, string[]>> change)
        {
            var contract = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Contract));
            change(contract);
            var file = Path.GetTempFileName();
            File.WriteAllText(file, JsonSerializer.Serialize(contract));
            return file;
        }

        [Fact]
        public void ShippedContractVerifiesRealEntityAssembly()
        {
            int count = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(Contract)).Count;
            Assert.True(count > 0);
            Assert.Contains($"Spruce Entity compatibility: {count} types verified", Run(Contract));
        }

        [Fact]
        public void MissingSignatureOrTypeFails()
        {
            var signature = Changed(c => c["TorveLix.Entity.DomainModels.Sys_User"] = c["TorveLix.Entity.DomainModels.Sys_User"].Append("property:Missing:System.String:True:True:False:False").ToArray());
            Assert.Contains("Sys_User", Assert.Throws<InvalidDataException>(() => Run(signature)).Message);
            var type = Changed(c => c["TorveLix.Entity.DomainModels.Sys_Missing"] = new[] { "type:False:False:False" });
            Assert.Contains("Sys_Missing", Assert.Throws<InvalidDataException>(() => Run(type)).Message);
        }
    }
}
