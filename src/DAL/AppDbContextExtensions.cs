/*
 * Extension methods on AppDbContext that delete or update Appointment rows, each committing at
 * once with SaveChanges. Rows are deleted either by key or by querying one source for appointments
 * that start before a date. The two update methods look up one appointment, by id or by SOP
 * instance UID, change its state and return the tracked entity, or null when no row matches.
 */
using System;
using System.Linq;

namespace TelemedicineDicomListener.DAL
{
    public static class AppDbContextExtensions
    {
        public static void RemoveAppointmentById(this AppDbContext appDbContext, string appointmentId)
        {
            // A stub entity holding only the key lets EF issue the delete without loading the row;
            // if no row has that id, SaveChanges affects nothing and EF raises a concurrency
            // exception.
            appDbContext.Appointments.Remove(new Appointment { Id = appointmentId });
            appDbContext.SaveChanges();
        }

        public static void RemoveAppointmentsBeforeDate(this AppDbContext appDbContext, DateTime beforeDate, EntitySource entitySource = EntitySource.RallaRex)
        {
            // The filter is strict, so an appointment starting exactly at beforeDate is kept;
            // ToList loads the matches so RemoveRange can mark each one as deleted.
            var appointments = appDbContext.Appointments
                .Where(x => x.Source == entitySource && x.StartsAt < beforeDate)
                .ToList();

            appDbContext.RemoveRange(appointments);
            appDbContext.SaveChanges();
        }

        public static Appointment SetAppointmentInProgress(this AppDbContext appDbContext, string appointmentId, string newSopInstanceUid)
        {
            var appointment = appDbContext.Appointments.FirstOrDefault(x => x.Id == appointmentId);
            if (appointment == null)
            {
                return null;
            }

            appointment.State = AppointmentState.InProgress;
            // Storing the new UID is what lets UpdateAppointmentStateBySopInstanceUid find this
            // appointment later.
            appointment.SopInstanceUid = newSopInstanceUid;
            appDbContext.SaveChanges();

            return appointment;
        }

        public static Appointment UpdateAppointmentStateBySopInstanceUid(this AppDbContext appDbContext, string sopInstanceUid, AppointmentState newState)
        {
            // If several rows share the UID, only the first one returned is updated.
            var appointment = appDbContext.Appointments.FirstOrDefault(x => x.SopInstanceUid == sopInstanceUid);
            if (appointment == null)
            {
                return null;
            }

            appointment.State = newState;
            appDbContext.SaveChanges();

            return appointment;
        }
    }
}
