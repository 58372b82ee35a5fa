/*
 * A download job row: who started it, its target directory, its state and timing, and the studies
 * and chunks that belong to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TelemedicineDicomListener.DAL
{
    public class DownloadJobEntity
    {
        [Key]
        public Guid Id { get; set; }

        public JobState State { get; set; }

        public Guid UserId { get; set; }

        public string Username { get; set; }

        public string Directory { get; set; }

        public DateTime StartedAt { get; set; }

        /// <summary>
        /// Null until the job has an end time; IsFinished is a separate column and is not derived
        /// from this one.
        /// </summary>
        public DateTime? FinishedAt { get; set; }

        public bool IsFinished { get; set; }

        public virtual IList<StudyInfoEntity> Studies { get; set; }

        public virtual IList<StudyChunkEntity> Chunks { get; set; }
    }
}
