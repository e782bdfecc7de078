/*
 * The password bank's list types the registration wizard shows: the summary rows (name, value) of
 * a registration (password values masked), the OTP tokens to choose from and the generated (SPG)
 * passwords to choose from.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace PasswordBankAsm
{
    public static class PwdbankRegfields
    {
        public class SummaryInfo
        {
            public SummaryInfo(string name, string value) { Name = name; Value = value; }
            public string Name { get; private set; }
            public string Value { get; private set; }
            public override string ToString() { return Name + ": " + Value; }
        }
    }

    public class SummaryData : ObservableCollection<PwdbankRegfields.SummaryInfo>
    {
        /// <summary>Lists the registration's fields as they stand, masking every password kind's value.</summary>
        public void Fill(PasswordBankClr.Registration registration)
        {
            Clear();
            foreach (PasswordBankClr.RegField field in registration.mFields)
            {
                bool secret = field.mKind == PasswordBankClr.FieldKind.Password || field.mKind == PasswordBankClr.FieldKind.Spg || field.mKind == PasswordBankClr.FieldKind.Otp;
                Add(new PwdbankRegfields.SummaryInfo(field.mKind.ToString(), secret ? "********" : field.mFieldText));
            }
        }
    }

    public class TokenInfo
    {
        public QlClr.Otp.Token OtpToken { get; set; }
        public BitmapSource Icon { get; set; }
        public override string ToString() { return OtpToken.Id; }
    }

    public class TokenInfoData : List<TokenInfo> { }

    public class PasswordInfo
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public override string ToString() { return Name; }
    }

    public class PasswordsData : List<PasswordInfo> { }
}
