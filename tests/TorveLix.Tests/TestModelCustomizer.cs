using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using TorveLix.Entity.SystemModels;

namespace TorveLix.Tests
{
    /// <summary>Adds the tests' own BaseEntity types to SysDbContext's model (the start then creates their tables).</summary>
    public class TestModelCustomizer : RelationalModelCustomizer
    {
        public TestModelCustomizer(ModelCustomizerDependencies dependencies) : base(dependencies) { }

        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            foreach (Type type in typeof(TestModelCustomizer).Assembly.GetTypes().Where(x => !x.IsAbstract && typeof(BaseEntity).IsAssignableFrom(x)))
                modelBuilder.Entity(type);
        }
    }
}
