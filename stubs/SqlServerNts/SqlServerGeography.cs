// Replacement for Microsoft.EntityFrameworkCore.SqlServer.NetTopologySuite (not served here):
// UseNetTopologySuite() on the SQL Server provider maps NetTopologySuite Point properties to
// geography columns, read and written in SQL Server's own point serialisation.
using System.Buffers.Binary;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.DependencyInjection;
using NetTopologySuite.Geometries;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerNetTopologySuiteDbContextOptionsBuilderExtensions
    {
        public static SqlServerDbContextOptionsBuilder UseNetTopologySuite(this SqlServerDbContextOptionsBuilder optionsBuilder)
        {
            var builder = ((IRelationalDbContextOptionsBuilderInfrastructure)optionsBuilder).OptionsBuilder;
            ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(new SqlServerGeographyOptionsExtension());
            return optionsBuilder;
        }
    }

    internal sealed class SqlServerGeographyOptionsExtension : IDbContextOptionsExtension
    {
        public DbContextOptionsExtensionInfo Info => new ExtensionInfo(this);

        public void ApplyServices(IServiceCollection services) =>
            new EntityFrameworkRelationalServicesBuilder(services)
                .TryAdd<IRelationalTypeMappingSourcePlugin, GeographyTypeMappingSourcePlugin>();

        public void Validate(IDbContextOptions options)
        {
        }

        private sealed class ExtensionInfo(IDbContextOptionsExtension extension) : DbContextOptionsExtensionInfo(extension)
        {
            public override bool IsDatabaseProvider => false;
            public override string LogFragment => "using NetTopologySuite ";
            public override int GetServiceProviderHashCode() => 0;
            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;
            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) => debugInfo["SqlServer:NetTopologySuite"] = "1";
        }
    }

    internal sealed class GeographyTypeMappingSourcePlugin : IRelationalTypeMappingSourcePlugin
    {
        public RelationalTypeMapping FindMapping(in RelationalTypeMappingInfo mappingInfo)
        {
            var storeType = mappingInfo.StoreTypeName;
            // The library maps every NetTopologySuite geometry type, to geography or geometry
            // columns; this stub maps only Point, and only to geography.
            if (mappingInfo.ClrType == typeof(Point) || (mappingInfo.ClrType == null && storeType == "geography"))
            {
                return new GeographyPointTypeMapping();
            }

            return null;
        }
    }

    /// <summary>
    /// A geography point as SQL Server serialises it: SRID, version 1, the valid and single-point
    /// flags, then latitude (the point's Y) and longitude (its X).
    /// </summary>
    internal sealed class GeographyPointTypeMapping : RelationalTypeMapping
    {
        private static readonly ValueConverter<Point, byte[]> PointBytes = new(p => Write(p), b => Read(b));

        public GeographyPointTypeMapping()
            : base(new RelationalTypeMappingParameters(
                new CoreTypeMappingParameters(typeof(Point), PointBytes), "geography"))
        {
        }

        private GeographyPointTypeMapping(RelationalTypeMappingParameters parameters) : base(parameters)
        {
        }

        protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters) => new GeographyPointTypeMapping(parameters);

        internal static byte[] Write(Point point)
        {
            var bytes = new byte[22];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, point.SRID);
            bytes[4] = 1;
            bytes[5] = 0x0C;
            BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(6), point.Y);
            BinaryPrimitives.WriteDoubleLittleEndian(bytes.AsSpan(14), point.X);
            return bytes;
        }

        internal static Point Read(byte[] bytes)
        {
            // The library reads any SQL Server geography value; this stub throws for anything but
            // a single 22-byte point, including a point with Z or M values.
            if (bytes.Length != 22 || (bytes[5] & 0x08) == 0)
            {
                throw new NotSupportedException("Only single geography points are read.");
            }

            var latitude = BinaryPrimitives.ReadDoubleLittleEndian(bytes.AsSpan(6));
            var longitude = BinaryPrimitives.ReadDoubleLittleEndian(bytes.AsSpan(14));
            return new Point(longitude, latitude) { SRID = BinaryPrimitives.ReadInt32LittleEndian(bytes) };
        }
    }
}
