/*
 * What the registration wizard's pages share: the registration loaded from the file given on the
 * command line (null when there is nothing to register), the fields it detected, the OTP tokens and
 * generated passwords to choose from, and the pages. FinishDlg writes the registration, with the
 * name and choices the pages collected, to the password bank's folder and closes the wizard;
 * CancelDlg closes it without writing and does nothing once the wizard has ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControlCenter;
using PasswordBankClr;
using VistaReg;

namespace PasswordBankAsm
{
    public class WizardContext
    {
        private readonly VistaReg.MainWindow _owner;
        private bool _ended;

        public Registration _registration;
        public Page1 _page1;
        public Page2a _page2a;
        public Page3 _page3;
        public Page6 _page6;

        public WizardContext(VistaReg.MainWindow owner, string registrationFile)
        {
            _owner = owner;
            _owner.Closed += (s, e) => _ended = true;
            _registration = File.Exists(registrationFile) ? Registration.Load(registrationFile) : null;
            if (_registration == null) return;
            _page1 = new Page1(this);
            if (DetectedOtpField != null || DetectedSpgField != null)
                _page2a = new Page2a(this);
            _page6 = new Page6(this);
            _page3 = new Page3(this);
        }

        public string ApplicationName { get { return InfraTools.ApplicationName; } }
        public bool IsFullVersion { get { return QlClr.BioFrame.GetBioFrame().GetLicense(new QlClr.LicenseData()); } }

        private IEnumerable<RegField> Fields(FieldKind kind) { return _registration.mFields.Where(f => f.mKind == kind); }

        public List<RegField> DetectedEWalletFields { get { return Fields(FieldKind.EWallet).ToList(); } }
        public List<RegField> DetectedVariableFields { get { return Fields(FieldKind.Variable).ToList(); } }
        public RegField DetectedOtpField { get { return Fields(FieldKind.Otp).FirstOrDefault(); } }
        public RegField DetectedOtpNameField { get { return Fields(FieldKind.OtpName).FirstOrDefault(); } }
        public RegField DetectedSpgField { get { return Fields(FieldKind.Spg).FirstOrDefault(); } }
        public bool HasNoPwdFields { get { return !Fields(FieldKind.Password).Any(); } }

        public bool IsSmartFeatureDetected
        {
            get { return _registration.mFields.Any(f => f.mKind == FieldKind.EWallet || f.mKind == FieldKind.Variable || f.mKind == FieldKind.Otp || f.mKind == FieldKind.Spg); }
        }

        /// <summary>No OTP module is installed with the engine stand-in, so there are no tokens.</summary>
        public TokenInfoData OtpTokens { get; } = new TokenInfoData();
        public PasswordsData SpgPasswords { get; } = new PasswordsData();

        public void FinishDlg()
        {
            if (_ended) return;
            RegistrationStore.Write(_registration, _page6 == null ? null : _page6.RegistrationName, Registration.Folder);
            _ended = true;
            _owner.Close();
        }

        public void CancelDlg()
        {
            if (_ended) return;
            _ended = true;
            _owner.Close();
        }
    }
}
