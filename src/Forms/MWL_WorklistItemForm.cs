using FellowOakDicom;
using Microsoft.EntityFrameworkCore;
using TelemedicineDicomListener.DAL;
using TelemedicineDicomListener.Models;
using TelemedicineDicomListener.Properties;

namespace TelemedicineDicomListener.Forms
{
    public partial class MWL_WorklistItemForm : Form
    {
        /// <summary>
        /// The item being edited; null saves a new item with a new Id (a copy keeps the patient
        /// and the Study Instance UID it was opened with).
        /// </summary>
        public ModalityWorklistItem ModalityWorklistItem { get; set; }

        private readonly ModalityWorklistPatient _patient;
        private readonly string _studyInstanceUid;

        public MWL_WorklistItemForm()
        {
            InitializeComponent();

            cmbState.Items.AddRange(Enum.GetNames(typeof(AppointmentState)));
            cmbState.SelectedIndex = (int)AppointmentState.Pending;
            dtpStart.Value = DateTime.Today.AddHours(DateTime.Now.Hour + 1);
            txtModality.Text = Settings.Default.WML_Modality;
        }

        public MWL_WorklistItemForm(ModalityWorklistItem modalityWorklistItem) : this()
        {
            ModalityWorklistItem = modalityWorklistItem;
            _patient = modalityWorklistItem.Patient;
            _studyInstanceUid = modalityWorklistItem.StudyInstanceUid;

            txtFirstName.Text = _patient.FirstName;
            txtLastName.Text = _patient.LastName;
            txtMRN.Text = _patient.MRN;
            cmbSex.Text = _patient.Sex;
            if (_patient.DateOfBirth > dtpBirthDate.MinDate)
                dtpBirthDate.Value = _patient.DateOfBirth;
            else
                dtpBirthDate.Checked = false;

            dtpStart.Value = modalityWorklistItem.StudyStartTime;
            txtDuration.Value = Math.Max(txtDuration.Minimum, Math.Min(txtDuration.Maximum, modalityWorklistItem.DurationMin));
            txtType.Text = modalityWorklistItem.Type;
            txtModality.Text = modalityWorklistItem.Modality;
            cmbState.SelectedIndex = (int)modalityWorklistItem.State;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            var item = ModalityWorklistItem ?? new ModalityWorklistItem(true)
            {
                Source = EntitySource.RallaRex,
                StudyInstanceUid = _studyInstanceUid ?? DicomUIDGenerator.GenerateDerivedFromUUID().UID,
            };
            item.Patient = _patient ?? new ModalityWorklistPatient(true) { Source = EntitySource.RallaRex };
            item.Patient.FirstName = txtFirstName.Text.Trim();
            item.Patient.LastName = txtLastName.Text.Trim();
            item.Patient.MRN = txtMRN.Text.Trim();
            item.Patient.Sex = cmbSex.Text.Trim();
            item.Patient.DateOfBirth = dtpBirthDate.Checked ? dtpBirthDate.Value.Date : default;
            var start = dtpStart.Value;
            item.StudyStartTime = new DateTime(start.Year, start.Month, start.Day, start.Hour, start.Minute, 0);
            item.DurationMin = (int)txtDuration.Value;
            item.Type = txtType.Text.Trim();
            item.Modality = txtModality.Text.Trim();
            item.State = (AppointmentState)cmbState.SelectedIndex;

            using (var dbContext = new AppDbContext())
            {
                var patient = item.Patient.ToDbPatient();
                if (dbContext.Patients.Any(x => x.Id == patient.Id))
                    dbContext.Update(patient);
                else
                    dbContext.Add(patient);

                var appointment = item.ToDbAppointment();
                var stored = dbContext.Appointments.AsNoTracking().FirstOrDefault(x => x.Id == appointment.Id);
                if (stored == null)
                {
                    dbContext.Add(appointment);
                }
                else
                {
                    appointment.StudyInstanceUid = stored.StudyInstanceUid;
                    appointment.SopInstanceUid = stored.SopInstanceUid;
                    dbContext.Update(appointment);
                }
                dbContext.SaveChanges();
            }

            this.DialogResult = DialogResult.OK;
        }
    }
}
