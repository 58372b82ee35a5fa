/*
 * Holds one scheduled worklist entry and converts it to and from the DAL Appointment record.
 * FromDbAppointment copies the appointment fields and builds the patient from the loaded record
 * when there is one. ToDbAppointment maps the fields back and links the patient by Id only.
 */
using TelemedicineDicomListener.DAL;
using System;

namespace TelemedicineDicomListener.Models;

public class ModalityWorklistItem
{
    public ModalityWorklistItem(bool generateId = false)
    {
        if (generateId)
        {
            // The Id is a literal W followed by the UTC time down to tenths of a second, 15 digits
            // in all, so two items generated within the same tenth of a second get equal Ids.
            // Without generateId, Id stays null.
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
        // When no patient is loaded, a placeholder patient carrying the appointment's Id is
        // created, so a round trip through ToDbAppointment writes that Id as PatientId.
        var workItem = new ModalityWorklistItem
        {
            Id = appointment.Id,
            StudyStartTime = appointment.StartsAt,
            DurationMin = appointment.DurationMin,
            Source = appointment.Source,
            Type = appointment.Type,
            State = appointment.State,
            StudyInstanceUid = appointment.StudyInstanceUid,
            Modality = appointment.Modality,
            Patient = appointment.Patient != null ? ModalityWorklistPatient.FromDbPatient(appointment.Patient) : new ModalityWorklistPatient { Id = appointment.Id }
        };
        
        return workItem;
    }
    
    public Appointment ToDbAppointment()
    {
        // Only Patient.Id is written back, and a null Patient gives a null PatientId.
        var appointment = new Appointment
        {
            Id = Id,
            StartsAt = StudyStartTime,
            DurationMin = DurationMin,
            PatientId = Patient?.Id,
            Type = Type,
            State = State,
            Source = Source,
            Modality = Modality,
            StudyInstanceUid = StudyInstanceUid
        };

        return appointment;
    }
}
