/*
 * Answers a Modality Worklist query by loading pending appointments, narrowing them by the patient
 * ID and scheduled start date in the request, and turning each appointment into a response
 * dataset. Only keys present in the request are copied into a result, and scheduled-step keys are
 * checked against the request's first Scheduled Procedure Step item, so each response mirrors the
 * shape of the query.
 */
using FellowOakDicom;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using TelemedicineDicomListener.DAL;

namespace TelemedicineDicomListener.Server
{
    public static class WorklistHandler
    {

        public static IEnumerable<DicomDataset> FilterWorklistItems(DicomDataset request) {

            string patientId;
            using var dbContext = new AppDbContext();
            //Pending Exams only
            IQueryable<Appointment> exams = dbContext.Appointments.Where(x => x.State == AppointmentState.Pending).Include(x => x.Patient);

            // Patient ID is matched exactly when present; no wildcard matching is applied.
            if (request.TryGetSingleValue(DicomTag.PatientID, out patientId))
                exams = exams.Where(x => x.PatientId.Equals(patientId));

            DicomDataset procedureStep = null;
            string scheduledStationAET = string.Empty;

            if (request.Contains(DicomTag.ScheduledProcedureStepSequence))
            {
                // Only the first sequence item defines the scheduled-step filter and its return
                // keys.
                procedureStep = request.GetSequence(DicomTag.ScheduledProcedureStepSequence).First();
                scheduledStationAET = procedureStep.GetSingleValueOrDefault(DicomTag.ScheduledStationAETitle, string.Empty);
                var scheduledProcedureStepStartDate = procedureStep.GetSingleValueOrDefault(DicomTag.ScheduledProcedureStepStartDate, string.Empty);

                if (!string.IsNullOrEmpty(scheduledProcedureStepStartDate))
                {
                    exams = AddDateCondition(exams, scheduledProcedureStepStartDate);
                }

            }

            // Materialising here runs one database query; the context stays open until enumeration
            // of this iterator finishes, because the using covers the whole method body.
            var results = exams.ToList();

            foreach (var result in results)
            {
                var resultingSPS = new DicomDataset();

                var resultDataset = new DicomDataset();


                // The empty SPS item is placed in the sequence now and filled further down; the
                // sequence holds the same dataset object, so later additions appear in the result.
                if (procedureStep != null)
                {
                    var resultingSPSSequence = new DicomSequence(DicomTag.ScheduledProcedureStepSequence, resultingSPS);
                    resultDataset.Add(resultingSPSSequence);
                }

                AddIfExistsInRequest(resultDataset, request, DicomTag.AccessionNumber, result.Id);
                // Patient name is built in DICOM person-name form: family name, then given name,
                // separated by a caret.
                AddIfExistsInRequest(resultDataset, request, DicomTag.PatientName, result.Patient.LastName + "^" + result.Patient.FirstName);
                AddIfExistsInRequest(resultDataset, request, DicomTag.PatientID, result.PatientId);
                AddIfExistsInRequest(resultDataset, request, DicomTag.PatientBirthDate, result.Patient.DateOfBirth);
                AddIfExistsInRequest(resultDataset, request, DicomTag.PatientSex, result.Patient.Sex);
                AddIfExistsInRequest(resultDataset, request, DicomTag.StudyInstanceUID, result.StudyInstanceUid);

                AddIfExistsInRequest(resultDataset, request, DicomTag.RequestedProcedureDescription, result.Type);
                AddIfExistsInRequest(resultDataset, request, DicomTag.RequestedProcedureID, "0");

                if (procedureStep != null)
                {
                    AddIfExistsInRequest(resultingSPS, procedureStep, DicomTag.ScheduledStationAETitle, scheduledStationAET);
                    // StartsAt is supplied for both the date and the time key, so both come from
                    // the same appointment time.
                    AddIfExistsInRequest(resultingSPS, procedureStep, DicomTag.ScheduledProcedureStepStartDate, result.StartsAt);
                    AddIfExistsInRequest(resultingSPS, procedureStep, DicomTag.ScheduledProcedureStepStartTime, result.StartsAt);
                    AddIfExistsInRequest(resultingSPS, procedureStep, DicomTag.Modality, Properties.Settings.Default.WML_Modality);
                    AddIfExistsInRequest(resultingSPS, procedureStep, DicomTag.ScheduledPerformingPhysicianName, "Bridalio");
                }

                // These requested keys are returned present but empty, with an empty item for
                // sequences, since no data is kept for them.
                AddIfExistsInRequest(resultDataset, request, DicomTag.ReferencedStudySequence, new DicomDataset());
                AddIfExistsInRequest(resultDataset, request, DicomTag.Priority, "");
                AddIfExistsInRequest(resultDataset, request, DicomTag.PatientTransportArrangements, "");
                AddIfExistsInRequest(resultDataset, request, DicomTag.AdmissionID, "");
                AddIfExistsInRequest(resultDataset, request, DicomTag.CurrentPatientLocation, "");
                AddIfExistsInRequest(resultDataset, request, DicomTag.ReferencedPatientSequence, new DicomDataset());
                AddIfExistsInRequest(resultDataset, request, DicomTag.PatientWeight, "");
                AddIfExistsInRequest(resultDataset, request, DicomTag.ConfidentialityConstraintOnPatientDataDescription, "");

                yield return resultDataset;
            }
        }

        internal static IQueryable<Appointment> AddDateCondition(IQueryable<Appointment> exams, string dateCondition)
        {
            // A missing value or a single asterisk means any date, so no condition is added.
            if (!string.IsNullOrEmpty(dateCondition) && dateCondition != "*")
            {
                // The DICOM date text, either a single value or a range, is parsed into a
                // DicomDateRange, and the appointment's StartsAt must lie between its Minimum and
                // Maximum, inclusive.
                var dateElement = new DicomDateTime(DicomTag.ScheduledProcedureStepStartDate, dateCondition);
                var examDateRange = dateElement.Get<DicomDateRange>();

                exams = exams.Where(x => examDateRange.Minimum <= x.StartsAt && x.StartsAt <= examDateRange.Maximum);
            }
            return exams;
        }

        internal static void AddIfExistsInRequest<T>(DicomDataset result, DicomDataset request, DicomTag tag, T value)
        {
            // Tags absent from the request are never added, which limits each response to the
            // return keys the requester asked for; tags that are present are overwritten with this
            // appointment's value.
            if (request.Contains(tag))
            {
                if (value == null) value = default(T);
                result.AddOrUpdate(tag, value);
            }

        }

    }
}
