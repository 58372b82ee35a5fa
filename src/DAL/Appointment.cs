/*
 * An appointment row with a string key, linked to a Patient through PatientId, plus its source,
 * state, start time, duration in minutes, modality and DICOM study and SOP UIDs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TelemedicineDicomListener.DAL
{
    public class Appointment
    {
        [Key]
        public string Id { get; set; }

        public DateTime StartsAt { get; set; }

        public int DurationMin { get; set; }

        public string PatientId { get; set; }

        public string Type { get; set; }

        public EntitySource Source { get; set; }

        public AppointmentState State { get; set; }

        public string StudyInstanceUid { get; set; }

        /// <summary>
        /// Written by SetAppointmentInProgress and used as the lookup key for later state updates.
        /// </summary>
        public string SopInstanceUid { get; set; }

        public string Modality { get; set; }

        [ForeignKey("PatientId")]
        public Patient Patient { get; set; }
    }
}
