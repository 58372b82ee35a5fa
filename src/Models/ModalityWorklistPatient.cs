/*
 * Holds a worklist patient's identity and demographics and converts it field for field to and from
 * the DAL Patient record, with both directions carrying the same seven properties.
 */
using System;
using TelemedicineDicomListener.DAL;

namespace TelemedicineDicomListener.Models
{
    public class ModalityWorklistPatient
    {
        /// <summary>
        /// With the default false, Id stays null until a caller or FromDbPatient sets it.
        /// </summary>
        public ModalityWorklistPatient(bool generateId = false)
        {
            if (generateId)
            {
                // Builds a 16-character Id: a literal P, then UTC time from year down to tenths of
                // a second.
                Id = DateTime.UtcNow.ToString("'P'yyyyMMddHHmmssf");
            }
        }

        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MRN { get; set; }
        public string Sex { get; set; }
        public DateTime DateOfBirth { get; set; }
        public EntitySource Source { get; set; }

        public override string ToString()
        {
            // The d format gives a short date in the current culture.
            return $"{FirstName} {LastName} | {MRN} | {DateOfBirth:d}";
        }

        public static ModalityWorklistPatient FromDbPatient(Patient dbPatient)
        {
            return new ModalityWorklistPatient
            {
                Id = dbPatient.Id,
                FirstName = dbPatient.FirstName,
                LastName = dbPatient.LastName,
                MRN = dbPatient.MRN,
                Sex = dbPatient.Sex,
                DateOfBirth = dbPatient.DateOfBirth,
                Source = dbPatient.Source
            };
        }
        /// <summary>
        /// Mirrors FromDbPatient, so a round trip keeps every field.
        /// </summary>
        public Patient ToDbPatient()
        {
            var result = new Patient
            {
                Id = Id,
                FirstName = FirstName,
                LastName = LastName,
                DateOfBirth = DateOfBirth,
                Source = Source,
                MRN = MRN,
                Sex = Sex
            };
            return result;
        }
    }
}
