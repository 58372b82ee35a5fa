using System;
using TelemedicineDicomListener.DAL;

namespace TelemedicineDicomListener.Models
{
    public class ModalityWorklistItem
    {
        /// <summary>
        /// Generated ids come from UTC time at tenths of a second, e.g. W202301151030451, so two
        /// items made within the same tenth get the same id.
        /// </summary>
        public ModalityWorklistItem(bool generateId = false)
        {
            if (generateId)
            {
                Id = DateTime.UtcNow.ToString("'W'yyyyMMddHHmmssf");
            }
        }

        public string Id { get; set; }
        public DateTime StudyStartTime { get; set; }
        public int DurationMin { get; set; }
        public EntitySource Source { get; set; }
        public AppointmentState State { get; set; }
        public string Type { get; set; }
        public string StudyInstanceUid { get; set; }
        public string Modality { get; set; }
        public ModalityWorklistPatient Patient { get; set; }

        public static ModalityWorklistItem FromDbAppointment(Appointment appointment)
        {
            var result = new ModalityWorklistItem
            {
                Id = appointment.Id,
                StudyStartTime = appointment.StartsAt,
                DurationMin = appointment.DurationMin,
                Source = appointment.Source,
                Type = appointment.Type,
                State = appointment.State,
                StudyInstanceUid = appointment.StudyInstanceUid,
                Modality = appointment.Modality,
                Patient = appointment.Patient != null ? ModalityWorklistPatient.FromDbPatient(appointment.Patient) : new ModalityWorklistPatient { Id = appointment.Id },
            };
            return result;
        }


        public Appointment ToDbAppointment()
        {
            var result = new Appointment
            {
                Id = Id,
                StartsAt = StudyStartTime,
                DurationMin = DurationMin,
                PatientId = Patient?.Id,
                Type = Type,
                State = State,
                Source = Source,
                Modality = Modality,
                StudyInstanceUid = StudyInstanceUid,
            };
            return result;
        }
    }
}
