/*
 * EF Core context over the SQLite file listener.db, exposing appointments, patients, download
 * jobs, study infos and chunks.
 */
using Microsoft.EntityFrameworkCore;

namespace TelemedicineDicomListener.DAL
{
    /// <summary>
    /// The program's local SQLite database in its data folder; Program creates the schema at start.
    /// </summary>
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// The native SQLite provider must be initialised before the first connection; a static
        /// constructor runs this once per process.
        /// </summary>
        static AppDbContext() => SQLitePCL.Batteries_V2.Init();

        public static string DatabasePath => Path.Combine(Program.DataDirectoryInfo.FullName, "listener.db");

        public DbSet<Appointment> Appointments { get; set; }

        public DbSet<Patient> Patients { get; set; }

        public DbSet<DownloadJobEntity> DownloadJobs { get; set; }

        public DbSet<StudyInfoEntity> StudyInfos { get; set; }

        public DbSet<StudyChunkEntity> StudyChunks { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
            => modelBuilder.Entity<DownloadJobEntity>().HasMany(x => x.Chunks).WithOne().HasForeignKey(x => x.DownloadJobId);

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlite($"Data Source={DatabasePath}");
    }
}
