/*
 * Records the Entity Framework Core model snapshot for ReportLogContext, which migration tooling
 * compares against the current model to produce the next migration. It maps a Cleaning table
 * holding a last-cleaned timestamp and a RoutingEntries table with try counts and timestamps per
 * report and routing.
 */
using Box.Applications.Synk.Helpers.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Box.Applications.Synk.Migrations
{
    [DbContext(typeof(ReportLogContext))]
    class ReportLogContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "7.0.16");

            modelBuilder.Entity("Box.Applications.Synk.Helpers.Database.Cleaning", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Timestamps are stored as 64-bit integers in INTEGER columns rather than as
                    // date types.
                    b.Property<long>("LastCleanedTimestamp")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Cleaning");
                });

            modelBuilder.Entity("Box.Applications.Synk.Helpers.Database.RoutingEntry", b =>
                {
                    // Guid key parts are stored in TEXT columns.
                    b.Property<Guid>("ReportId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("RoutingId")
                        .HasColumnType("TEXT");

                    // Nullable, so an entry may have no scheduled next try.
                    b.Property<long?>("NextTryTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Tries")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ValidFromTimestamp")
                        .HasColumnType("INTEGER");

                    // Stored as an int in an INTEGER column, not as a bool.
                    b.Property<int>("WasProcessed")
                        .HasColumnType("INTEGER");

                    // The composite key allows at most one row per report and routing pair.
                    b.HasKey("ReportId", "RoutingId");

                    b.ToTable("RoutingEntries");
                });
#pragma warning restore 612, 618
        }
    }
}
