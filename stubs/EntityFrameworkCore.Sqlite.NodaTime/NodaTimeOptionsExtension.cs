// Stand-in for the EntityFrameworkCore.Sqlite.NodaTime package, written for this project.
// Covers only what Usage needs: UseNodaTime() on the SQLite options builder, which registers
// the NodaTime type mappings and member translators found in NodaTimeMappings.cs.

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Sqlite.NodaTime;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>Adds NodaTime support to the SQLite provider.</summary>
    public static class SqliteNodaTimeDbContextOptionsBuilderExtensions
    {
        /// <summary>
        /// Maps <see cref="NodaTime.Instant"/> and <see cref="NodaTime.LocalDate"/> (and their nullable forms)
        /// to TEXT columns, and translates <c>LocalDate.Year</c> / <c>LocalDate.Month</c> in queries.
        /// </summary>
        public static SqliteDbContextOptionsBuilder UseNodaTime(this SqliteDbContextOptionsBuilder optionsBuilder)
        {
            ArgumentNullException.ThrowIfNull(optionsBuilder);

            var coreOptionsBuilder = ((IRelationalDbContextOptionsBuilderInfrastructure)optionsBuilder).OptionsBuilder;
            var extension = coreOptionsBuilder.Options.FindExtension<NodaTimeOptionsExtension>() ?? new NodaTimeOptionsExtension();
            ((IDbContextOptionsBuilderInfrastructure)coreOptionsBuilder).AddOrUpdateExtension(extension);

            return optionsBuilder;
        }
    }
}

namespace Microsoft.EntityFrameworkCore.Sqlite.NodaTime
{
    /// <summary>The options extension that <c>UseNodaTime()</c> adds.</summary>
    public sealed class NodaTimeOptionsExtension : IDbContextOptionsExtension
    {
        private DbContextOptionsExtensionInfo? info;

        /// <inheritdoc />
        public DbContextOptionsExtensionInfo Info => info ??= new ExtensionInfo(this);

        /// <inheritdoc />
        public void ApplyServices(IServiceCollection services)
            => new EntityFrameworkRelationalServicesBuilder(services)
                .TryAdd<IRelationalTypeMappingSourcePlugin, NodaTimeTypeMappingSourcePlugin>()
                .TryAdd<IMemberTranslatorPlugin, NodaTimeMemberTranslatorPlugin>();

        /// <inheritdoc />
        public void Validate(IDbContextOptions options)
        {
        }

        private sealed class ExtensionInfo(IDbContextOptionsExtension extension) : DbContextOptionsExtensionInfo(extension)
        {
            public override bool IsDatabaseProvider => false;

            public override string LogFragment => "using NodaTime ";

            public override int GetServiceProviderHashCode() => 0;

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
                => debugInfo["Sqlite:" + nameof(SqliteNodaTimeDbContextOptionsBuilderExtensions.UseNodaTime)] = "1";
        }
    }
}
