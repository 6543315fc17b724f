/*
 * Tests a separate tool that checks the entity assembly's types against a JSON contract, which
 * maps type names to arrays of signature strings. Run loads the tool in-process, calls its entry
 * point with the entity DLL path and a contract path, and captures what it prints. Changed takes
 * the shipped contract, applies an edit to it and writes the result to a temporary file. The last
 * test builds an assembly with no types and runs the tool as a child process, so the test can
 * check the exit code and the printed message.
 */
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Xunit;

namespace TorveLix.Tests.Licensing
{
    public class FrameworkCheckTests
    {
        private static readonly string Dir = AppContext.BaseDirectory;
        private static readonly string Contract = Path.Combine(Dir, "EntityContract.json");

        /// <summary>
        /// Console.Out is shared by the whole process, so it is swapped for a StringWriter and
        /// restored in finally, even when the tool throws. Reflection wraps the tool's exceptions
        /// in TargetInvocationException, so the inner exception is rethrown and tests can assert
        /// the real type.
        /// </summary>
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
            // The contract is re-read from disk on every call, so an edit made by one test never
            // reaches another.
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
        public void MissingSignatureFails()
        {
            // The appended signature names a property that the real Sys_User type lacks, so
            // verification throws InvalidDataException and the message names that type.
            var signature = Changed(c => c["TorveLix.Entity.DomainModels.Sys_User"] = c["TorveLix.Entity.DomainModels.Sys_User"].Append("property:Missing:System.String:True:True:False:False").ToArray());
            Assert.Contains("Sys_User", Assert.Throws<InvalidDataException>(() => Run(signature)).Message);
        }

        [Fact]
        public void EntityDllThatDiffersFromTheContractFails()
        {
            // A fresh temporary directory lets the file keep the name the tool expects. The built
            // assembly has the entity assembly's name but no types, so every type the contract
            // lists is missing.
            var dll = Path.Combine(Directory.CreateTempSubdirectory().FullName, "TorveLix.Entity.dll");
            var empty = new PersistedAssemblyBuilder(new AssemblyName("TorveLix.Entity"), typeof(object).Assembly);
            empty.DefineDynamicModule("TorveLix.Entity");
            empty.Save(dll);
            using var tool = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(Dir, "FrameworkCheck.dll"), dll, Contract }) { RedirectStandardOutput = true, RedirectStandardError = true });
            // Both streams are read and joined, so the assertion passes whichever stream carries
            // the missing-type message. A non-zero exit code marks the failure.
            string output = tool.StandardOutput.ReadToEnd() + tool.StandardError.ReadToEnd();
            tool.WaitForExit();
            Assert.NotEqual(0, tool.ExitCode);
            Assert.Contains("Entity 缺少框架依赖类型", output);
        }
    }
}
