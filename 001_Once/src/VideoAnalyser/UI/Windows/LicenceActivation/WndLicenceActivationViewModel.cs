/*
 * Backs a licence activation window: it exposes the user's registration details, licence status,
 * machine identifier and token as bindable properties, and holds five command objects that each
 * receive this view model. The constructor reads the build info and machine id. When the licensing
 * manager reports a payload file, it also copies the stored user details, licence dates, product
 * name and token into the properties and restores the saved sport choice from application
 * settings. Each editable field's setter stores the value, calls Validate to raise change notices
 * for the validity flags, then notifies its own property. The validity getters compute their
 * answer afresh on every read. Choosing a country overwrites the phone number with that country's
 * dial code, and choosing a valid sport writes it back to application settings as the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Windows.LicenceActivation.Commands;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Windows.LicenceActivation
{
	public class WndLicenceActivationViewModel : ViewModelBase
	{
		#region LicencingCommands
		/// <summary>
		/// Each command is created in the constructor with a reference to this view model and has a
		/// private setter, so inside this class the instance a binding sees is the one assigned
		/// there.
		/// </summary>
		public Command CloseWindowCommand { get; private set; }
		public Command ActivateLicenceCommand { get; private set; }

        public Command DeactivateLicenceCommand { get; private set; }
        public Command OpenLicencingUrlCommand { get; private set; }
        public Command OpenAccountManagmentUrlCommand { get; private set; } 

        #endregion

        #region Fields
        /// <summary>
        /// Assigned in the constructor through BuildInfo, whose setter raises no change notice, so
        /// a view sees the value only when it reads the property.
        /// </summary>
        private string buildInfo;
        private string firstName;
        private string lastName;
        private string phoneNumber;
        private string emailAddress;
        /// <summary>
        /// Cache behind Countries. It stays null until that property is first read; from then on
        /// the same list instance is returned.
        /// </summary>
        private List<Country> countries;
        /// <summary>
        /// May be null. IsSelectedCountryValid treats null, or a name that is blank or not in the
        /// country list, as invalid.
        /// </summary>
        private Country _selectedCountry;
        /// <summary>
        /// Holds a Sport object taken from one SportTypes list. SportTypes builds new objects on
        /// every read, so IsSportTypeValid matches by the SportType string, not by reference.
        /// </summary>
        private Sport selectedSportType;
        private string licenceKey;
        /// <summary>
        /// Whether this is null or empty decides both IsCopyEnabled and IsPasteEnabled, which are
        /// always opposite.
        /// </summary>
        private string token;
        private bool isLicenceActive;
		private string infoMessage;
        private bool isLoadingPopupVisible;
        #endregion

        #region Events
        /// <summary>
        /// A plain delegate field rather than an event: assigning it replaces any earlier handler
        /// instead of adding one.
        /// </summary>
        public Action<string> OnClose;
        #endregion

        /// <summary>
        /// Starts as an empty string, so IsWarningMessageVisible is false until a non-empty message
        /// is assigned.
        /// </summary>
        private string warningMessage = string.Empty;
        private string licenceEndDate = string.Empty;
        /// <summary>
        /// Holds whatever is assigned through LicenceDownloadExpirationTime. The constructor puts a
        /// whole-day count here, such as "12", not a formatted date.
        /// </summary>
        private string licenceLastDownloadedOn = string.Empty;
        /// <summary>
        /// The full identifier. MachineId exposes only its last six characters, while FullMachineId
        /// and GetFullMachineId return it whole.
        /// </summary>
        private string machineId = string.Empty;
        /// <summary>
        /// Field initializers run before the constructor body, so this localized label stays in
        /// place unless the payload branch of the constructor replaces it with the licence product
        /// name.
        /// </summary>
        private string licenceVersionName = Labels.GetLabel("VideoAnalyzerFreeEdition_DurationText");

        #region Properties

        public string BuildInfo
        {
            get => buildInfo;
            // Unlike the other settable properties, this setter raises no change notification.
            set
            {
                buildInfo = value;
            }
        }

        public string FirstName
        {
            get { return firstName; }
            // FirstName, LastName, PhoneNumber and EmailAddress share one order: store the value,
            // call Validate so every validity flag is re-read against it, then notify the property
            // itself. Validate runs on each assignment, including those the constructor makes.
            set
            {
                firstName = value;
                Validate();
                OnPropertyChanged("FirstName");
            }
        }

        public string LastName
        {
            get { return lastName; }
            set
            {
                lastName = value;
                Validate();
                OnPropertyChanged("LastName");
            }
        }

        public string PhoneNumber
        {
            get { return phoneNumber; }
            set
            {
                phoneNumber = value;
                Validate();
                OnPropertyChanged("PhoneNumber");
            }
        }


        public string EmailAddress
        {
            get { return emailAddress; }
            set
            {
                emailAddress = value;
                Validate();
                OnPropertyChanged("EmailAddress");
            }
        }

        public string WarningMessage
        {
            get { return warningMessage; }
            // Also notifies IsWarningMessageVisible, because that flag is computed from this field
            // and would otherwise keep showing a stale state.
            set
            {
                warningMessage = value;              
                OnPropertyChanged("WarningMessage");
                OnPropertyChanged("IsWarningMessageVisible");
            }
        }

        /// <summary>
        /// Null and empty both count as no message. A string of only spaces still counts as
        /// visible.
        /// </summary>
        public bool IsWarningMessageVisible { get => string.IsNullOrEmpty(warningMessage) ? false : true; }

        public List<Country> Countries
        {
            // Builds the list on first access only. Later changes would have to replace or edit
            // the cached list, because nothing here resets it.
            get
            {
                if (countries == null)
                {                
                    countries = GetCountryList();
                }
                return countries;
            }
        }

		/// <summary>
		/// Builds a new list on each read, unlike Countries. IsSelectedCountryValid calls this
		/// every time it is evaluated, so it compares country names rather than object identity.
		/// </summary>
		public IEnumerable<Country> CountryList
			{
				get { return GetCountryList(); }
            }

        public Country SelectedCountry
        {
            get { return _selectedCountry; }
            set
            {
				_selectedCountry = value;

				// A null selection leaves the phone number unchanged. Any other selection replaces
				// what was typed with the dial code, so picking "United Kingdom" sets PhoneNumber
				// to "+44". Because that runs PhoneNumber's setter, Validate fires twice for one
				// selection.
				if (_selectedCountry != null)
				{
					PhoneNumber = value.PhoneDialCode;
				}
                Validate();
                OnPropertyChanged("SelectedCountry");
            }
        }

        public List<Sport> SportTypes
        {
            // A new list is built on every read, so two reads return different Sport instances
            // with equal SportType strings.
            get
            {
                var sportTypes = new List<Sport>();
                // Enum.GetValues yields the members in ascending order of their underlying values,
                // so the list follows that order.
                foreach (var item in Enum.GetValues(typeof(SportType)))
                {
                    // The display name comes from the localization key "Sport" plus the member
                    // name. SportType holds the bare member name, which is also the string stored
                    // in settings.
                    var sport = new Sport
                    {
                                    Name = Labels.GetLabel("Sport"+ item.ToString()),                      
                        SportType = item.ToString()
                    };
                    sportTypes.Add(sport);
                }

                return sportTypes;
            }
        }

		public Sport SelectedSportType
		{
            get { return selectedSportType; }
            set
            {
                selectedSportType = value;
                // Validate runs before the settings write so the validity flags reflect the new
                // selection even when nothing is persisted.
                Validate();
                var defaultSportType = AppSettings.Get("DefaultSportType");

                // The validity check also guards against a null value, which would otherwise throw
                // on value.SportType. The setting is written only when it is absent, empty, or
                // differs from the chosen sport.
                if (IsSportTypeValid)
                {
                    if (string.IsNullOrEmpty(defaultSportType) || defaultSportType != value.SportType)
                    {
                        AppSettings.Set("DefaultSportType", value.SportType);
                    }
                }
             
                // Raises a notice for ShowSportTypesSelection as well as for this property, so
                // anything bound to that name re-reads it after each selection.
                OnPropertyChanged("ShowSportTypesSelection");
                OnPropertyChanged("SelectedSportType");
            }
        }

        public string LicenceKey
        {
            get { return licenceKey; }
            // Raises only its own change notice and does not call Validate, so a changed key
            // affects none of the validity flags.
            set
            {
                licenceKey = value;
                OnPropertyChanged("LicenceKey");
            }
        }

        public string Token
        {
            get { return token; }
            set
            {
                // Copy and paste availability both depend on whether the token is empty, so both
                // are re-announced whenever the token changes.
                token = value;
                OnPropertyChanged("Token");
                OnPropertyChanged("IsCopyEnabled");
                OnPropertyChanged("IsPasteEnabled");
            }
        }

        /// <summary>
        /// Copy is offered only once a token exists, and paste only while it is empty. For any
        /// given token exactly one of the two is true.
        /// </summary>
        public bool IsCopyEnabled { get => string.IsNullOrEmpty(Token) ? false : true; }

        public bool IsPasteEnabled { get => string.IsNullOrEmpty(Token) ? true : false; }

        public string LicenceEndDate
        {
            get { return licenceEndDate; }
            set
            {
                licenceEndDate = value;
                OnPropertyChanged("LicenceEndDate");
            }
        }

        /// <summary>
        /// Returns the raw stored value with no label suffix. Changes made through
        /// LicenceDownloadExpirationTime raise no notice under this name.
        /// </summary>
        public string LicenceLastDownloadedOn { get => licenceLastDownloadedOn; }

        public string LicenceDownloadExpirationTime
        {
            get
            {
                // Appends the localized day label to the stored count, so a stored "12" reads as
                // "12" followed by that label. An unset value gives just a leading space and the
                // label.
                return $"{licenceLastDownloadedOn} {Labels.GetLabel("HomeDays")}";
            }
            set
            {
                licenceLastDownloadedOn = value;
              
                OnPropertyChanged("LicenceDownloadExpirationTime");
            }
        }

        public string MachineId
        {
            get
            {
                // Exposes only the tail when the identifier has at least six characters. For a
                // ten-character value "ABCDEFGHIJ" the result is "EFGHIJ", and a five-character
                // value is returned whole.
                if (!string.IsNullOrEmpty(machineId) && machineId.Length > 5)
                {
                    return machineId.Substring(machineId.Length - 6);                    
                }
                return machineId;                    
            }
            set
            {
                machineId = value;
                OnPropertyChanged("MachineId");
                // FullMachineId reads the same field, so it is notified here too.
                OnPropertyChanged("FullMachineId");
            }
        }

        public string FullMachineId
        {
            get
            {
                return machineId;
            }
        }

        /// <summary>
        /// Unlike FullMachineId, turns a null identifier into string.Empty, so callers always get a
        /// non-null string.
        /// </summary>
        public string GetFullMachineId()
        {
            if (!string.IsNullOrEmpty(machineId))
            {
                return machineId;
            }
            return string.Empty;
        }

        public string LicenceVersionName
        {
            get { return licenceVersionName; }
            set
            {
                licenceVersionName = value;
                OnPropertyChanged("LicenceVersionName");
            }
        }

        public bool IsLicenceActive
        {
            get { return isLicenceActive; }
            set
            {
                // Also notifies IsEnabled so bindings re-read it, although IsEnabled is computed
                // from the licensing manager and not from this field.
                isLicenceActive = value;
                OnPropertyChanged("IsLicenceActive");
                OnPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Re-evaluated on every read. It requires both that the payload file exists and that the
        /// manager does not report the licence as expired.
        /// </summary>
        public bool IsEnabled => VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists() && !VideoAnalyserApplication.UserBaseManager.IsLicenceExpired;

        /// <summary>
        /// Sets the expiry warning only when the end time is strictly earlier than the manager's
        /// current date. Otherwise the warning is left as it was, so an earlier message is not
        /// cleared here.
        /// </summary>
        public void CheckIfLicenceIsExpiredAndSetWarningMessage()
        {
            var expireDate = VideoAnalyserApplication.UserBaseManager.LicenceEndTime;
            if(expireDate < VideoAnalyserApplication.UserBaseManager.CurrentDate)
            {
                WarningMessage = Labels.GetLabel("LicenceActivationError_LicenceExpired");
            }
        }

        public string InfoMessage
        {
            get { return infoMessage; }
            set
            {
                infoMessage = value;
                OnPropertyChanged("InfoMessage");
            }
        }

        public Boolean IsLoadingPopupVisible
        {
            get { return isLoadingPopupVisible; }
            set
            {
                isLoadingPopupVisible = value;
                OnPropertyChanged("IsLoadingPopupVisible");
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Sets up commands first, then the identity fields. Only when a payload file exists does
        /// it fill the user and licence fields. Without a payload the form stays blank and
        /// IsLicenceActive stays false.
        /// </summary>
        public WndLicenceActivationViewModel()
        {
            this.CloseWindowCommand = new CloseWindowCommand(this);
            this.ActivateLicenceCommand = new ActivateLicenceCommand(this);
            this.DeactivateLicenceCommand = new DeactivateLicenceCommand(this);
            this.OpenLicencingUrlCommand = new OpenLicencingUrlCommand(this);
            this.OpenAccountManagmentUrlCommand = new OpenAccountManagmentUrlCommand(this);
            // Set explicitly so the change notices for IsLicenceActive and IsEnabled fire even on
            // the path that has no payload file.
            IsLicenceActive = false;
            BuildInfo = UserBase.Manager.GetBuildInfo();
            // The machine identifier is read with this fixed argument; MachineId's setter then
            // also notifies FullMachineId.
            MachineId = UserBase.MachineId.Get("Once.Salt");

            var payloadFileExists = VideoAnalyserApplication.UserBaseManager.CheckIfPayloadFileExists();

            if (payloadFileExists)
            {
                var userBaseManager = VideoAnalyserApplication.UserBaseManager;

                // Active means "not expired" as reported by the manager, so an expired payload
                // still fills the fields below but leaves the licence inactive.
                IsLicenceActive = !userBaseManager.IsLicenceExpired;

                // These go through the validating setters, so Validate runs four times here.
                // SelectedCountry is not set, so the stored phone number is not replaced by a dial
                // code.
                FirstName = userBaseManager.UserName;
                LastName = userBaseManager.UserLastname;
                EmailAddress = userBaseManager.UserEmail;
                PhoneNumber = userBaseManager.UserPhone;

                // Formatted as two-digit day, two-digit month and four-digit year separated by
                // dots, followed by a 24-hour time with seconds, using the current culture's
                // separators.
                LicenceEndDate = userBaseManager.LicenceEndTime.ToString("dd.MM.yyyy HH:mm:ss");
                // TimeSpan.Days keeps whole days and drops the remainder. An expiry 2.5 days after
                // midnight today gives "2", and an expiry in the past gives a negative count such
                // as "-3".
                LicenceDownloadExpirationTime = (userBaseManager.DownloadedExpirationTime - DateTime.Today).Days.ToString();
                LicenceVersionName = userBaseManager.LicenceProductName;
                Token = userBaseManager.LicenceToken;

                var defaultSportType = AppSettings.Get("DefaultSportType");

                // An empty stored value passes this check. FirstOrDefault then returns null for an
                // empty or unknown name, the setter receives null, IsSportTypeValid is false, and
                // nothing is written back.
                if (defaultSportType != null)
                {
                    SelectedSportType = SportTypes.Where(x => x.SportType == defaultSportType).FirstOrDefault();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a new list on every call, with entries ordered alphabetically by display name.
        /// Each entry carries a display name, a two-letter code and a dial code. Both Countries and
        /// CountryList build on this method.
        /// </summary>
        private List<Country> GetCountryList()
        {         
			var list = new List<Country>();
            list.Add(new Country() { Name = "Afghanistan", IsoCode = "AF", PhoneDialCode = "+93" });
            list.Add(new Country() { Name = "Åland Islands", IsoCode = "AX", PhoneDialCode = "+358" });
            list.Add(new Country() { Name = "Albania", IsoCode = "AL", PhoneDialCode = "+355" });
            list.Add(new Country() { Name = "Algeria", IsoCode = "DZ", PhoneDialCode = "+213" });
            // Some dial codes carry a hyphenated area part. Plus signs and hyphens are not letters
            // and the codes contain digits, so a dial code copied into PhoneNumber passes
            // IsPhoneNumberValid on its own.
            list.Add(new Country() { Name = "American Samoa", IsoCode = "AS", PhoneDialCode = "+1-684" });
            list.Add(new Country() { Name = "Andorra", IsoCode = "AD", PhoneDialCode = "+376" });
            list.Add(new Country() { Name = "Angola", IsoCode = "AO", PhoneDialCode = "+244" });
            list.Add(new Country() { Name = "Anguilla", IsoCode = "AI", PhoneDialCode = "+1-264" });
            list.Add(new Country() { Name = "Antigua & Barbuda", IsoCode = "AG", PhoneDialCode = "+1-268" });
            list.Add(new Country() { Name = "Argentina", IsoCode = "AR", PhoneDialCode = "+54" });
            list.Add(new Country() { Name = "Armenia", IsoCode = "AM", PhoneDialCode = "+374" });
            list.Add(new Country() { Name = "Aruba", IsoCode = "AW", PhoneDialCode = "+297" });
            list.Add(new Country() { Name = "Australia", IsoCode = "AU", PhoneDialCode = "+61" });
            list.Add(new Country() { Name = "Austria", IsoCode = "AT", PhoneDialCode = "+43" });
            list.Add(new Country() { Name = "Azerbaijan", IsoCode = "AZ", PhoneDialCode = "+994" });
            list.Add(new Country() { Name = "Bahamas", IsoCode = "BS", PhoneDialCode = "+1-242" });
            list.Add(new Country() { Name = "Bahrain", IsoCode = "BH", PhoneDialCode = "+973" });
            list.Add(new Country() { Name = "Bangladesh", IsoCode = "BD", PhoneDialCode = "+880" });
            list.Add(new Country() { Name = "Barbados", IsoCode = "BB", PhoneDialCode = "+1-246" });
            list.Add(new Country() { Name = "Belarus", IsoCode = "BY", PhoneDialCode = "+375" });
            list.Add(new Country() { Name = "Belgium", IsoCode = "BE", PhoneDialCode = "+32" });
            list.Add(new Country() { Name = "Belize", IsoCode = "BZ", PhoneDialCode = "+501" });
            list.Add(new Country() { Name = "Benin", IsoCode = "BJ", PhoneDialCode = "+229" });
            list.Add(new Country() { Name = "Bermuda", IsoCode = "BM", PhoneDialCode = "+1-441" });
            list.Add(new Country() { Name = "Bhutan", IsoCode = "BT", PhoneDialCode = "+975" });
            list.Add(new Country() { Name = "Bolivia", IsoCode = "BO", PhoneDialCode = "+591" });
            list.Add(new Country() { Name = "Bonaire, Sint Eustatius and Saba", IsoCode = "BQ", PhoneDialCode = "+599" });
            list.Add(new Country() { Name = "Bosnia & Herzegovina", IsoCode = "BA", PhoneDialCode = "+387" });
            list.Add(new Country() { Name = "Bosnia and Herzegovina", IsoCode = "BA", PhoneDialCode = "+387" });
            list.Add(new Country() { Name = "Botswana", IsoCode = "BW", PhoneDialCode = "+267" });
            list.Add(new Country() { Name = "Brazil", IsoCode = "BR", PhoneDialCode = "+55" });
            list.Add(new Country() { Name = "British Indian Ocean Territory", IsoCode = "IO", PhoneDialCode = "+246" });
            list.Add(new Country() { Name = "British Virgin Islands", IsoCode = "VG", PhoneDialCode = "+1-284" });
            list.Add(new Country() { Name = "Brunei", IsoCode = "BN", PhoneDialCode = "+673" });
            list.Add(new Country() { Name = "Bulgaria", IsoCode = "BG", PhoneDialCode = "+359" });
            list.Add(new Country() { Name = "Burkina Faso", IsoCode = "BF", PhoneDialCode = "+226" });
            list.Add(new Country() { Name = "Burundi", IsoCode = "BI", PhoneDialCode = "+257" });
            list.Add(new Country() { Name = "Cabo Verde", IsoCode = "CV", PhoneDialCode = "+238" });
            list.Add(new Country() { Name = "Cambodia", IsoCode = "KH", PhoneDialCode = "+855" });
            list.Add(new Country() { Name = "Cameroon", IsoCode = "CM", PhoneDialCode = "+237" });
            list.Add(new Country() { Name = "Canada", IsoCode = "CA", PhoneDialCode = "+1" });
            list.Add(new Country() { Name = "Cayman Islands", IsoCode = "KY", PhoneDialCode = "+1-345" });
            list.Add(new Country() { Name = "Central African Republic", IsoCode = "CF", PhoneDialCode = "+236" });
            list.Add(new Country() { Name = "Chad", IsoCode = "TD", PhoneDialCode = "+235" });
            list.Add(new Country() { Name = "Chile", IsoCode = "CL", PhoneDialCode = "+56" });
            list.Add(new Country() { Name = "China", IsoCode = "CN", PhoneDialCode = "+86" });
            list.Add(new Country() { Name = "Christmas Island", IsoCode = "CX", PhoneDialCode = "+61" });
            list.Add(new Country() { Name = "Cocos (Keeling) Islands", IsoCode = "CC", PhoneDialCode = "+61" });
            list.Add(new Country() { Name = "Colombia", IsoCode = "CO", PhoneDialCode = "+57" });
            list.Add(new Country() { Name = "Comoros", IsoCode = "KM", PhoneDialCode = "+269" });
            list.Add(new Country() { Name = "Congo", IsoCode = "CG", PhoneDialCode = "+242" });
            list.Add(new Country() { Name = "Congo (DRC)", IsoCode = "CD", PhoneDialCode = "+243" });
            list.Add(new Country() { Name = "Cook Islands", IsoCode = "CK", PhoneDialCode = "+682" });
            list.Add(new Country() { Name = "Costa Rica", IsoCode = "CR", PhoneDialCode = "+506" });
            list.Add(new Country() { Name = "Côte d’Ivoire", IsoCode = "CI", PhoneDialCode = "+225" });
            list.Add(new Country() { Name = "Croatia", IsoCode = "HR", PhoneDialCode = "+385" });
            list.Add(new Country() { Name = "Cuba", IsoCode = "CU", PhoneDialCode = "+53" });
            list.Add(new Country() { Name = "Curaçao", IsoCode = "CW", PhoneDialCode = "+599" });
            list.Add(new Country() { Name = "Cyprus", IsoCode = "CY", PhoneDialCode = "+357" });
            list.Add(new Country() { Name = "Czechia", IsoCode = "CZ", PhoneDialCode = "+420" });
            list.Add(new Country() { Name = "Denmark", IsoCode = "DK", PhoneDialCode = "+45" });
            list.Add(new Country() { Name = "Djibouti", IsoCode = "DJ", PhoneDialCode = "+253" });
            list.Add(new Country() { Name = "Dominica", IsoCode = "DM", PhoneDialCode = "+1-767" });
            list.Add(new Country() { Name = "Dominican Republic", IsoCode = "DO", PhoneDialCode = "+1-809" });
            list.Add(new Country() { Name = "Ecuador", IsoCode = "EC", PhoneDialCode = "+593" });
            list.Add(new Country() { Name = "Egypt", IsoCode = "EG", PhoneDialCode = "+20" });
            list.Add(new Country() { Name = "El Salvador", IsoCode = "SV", PhoneDialCode = "+503" });
            list.Add(new Country() { Name = "Equatorial Guinea", IsoCode = "GQ", PhoneDialCode = "+240" });
            list.Add(new Country() { Name = "Eritrea", IsoCode = "ER", PhoneDialCode = "+291" });
            list.Add(new Country() { Name = "Estonia", IsoCode = "EE", PhoneDialCode = "+372" });
            list.Add(new Country() { Name = "Eswatini", IsoCode = "SZ", PhoneDialCode = "+268" });
            list.Add(new Country() { Name = "Ethiopia", IsoCode = "ET", PhoneDialCode = "+251" });
            list.Add(new Country() { Name = "Falkland Islands", IsoCode = "FK", PhoneDialCode = "+500" });
            list.Add(new Country() { Name = "Faroe Islands", IsoCode = "FO", PhoneDialCode = "+298" });
            list.Add(new Country() { Name = "Fiji", IsoCode = "FJ", PhoneDialCode = "+679" });
            list.Add(new Country() { Name = "Finland", IsoCode = "FI", PhoneDialCode = "+358" });
            list.Add(new Country() { Name = "France", IsoCode = "FR", PhoneDialCode = "+33" });
            list.Add(new Country() { Name = "French Guiana", IsoCode = "GF", PhoneDialCode = "+594" });
            list.Add(new Country() { Name = "French Polynesia", IsoCode = "PF", PhoneDialCode = "+689" });
            list.Add(new Country() { Name = "Gabon", IsoCode = "GA", PhoneDialCode = "+241" });
            list.Add(new Country() { Name = "Gambia", IsoCode = "GM", PhoneDialCode = "+220" });
            list.Add(new Country() { Name = "Georgia", IsoCode = "GE", PhoneDialCode = "+995" });
            list.Add(new Country() { Name = "Germany", IsoCode = "DE", PhoneDialCode = "+49" });
            list.Add(new Country() { Name = "Ghana", IsoCode = "GH", PhoneDialCode = "+233" });
            list.Add(new Country() { Name = "Gibraltar", IsoCode = "GI", PhoneDialCode = "+350" });
            list.Add(new Country() { Name = "Greece", IsoCode = "GR", PhoneDialCode = "+30" });
            list.Add(new Country() { Name = "Greenland", IsoCode = "GL", PhoneDialCode = "+299" });
            list.Add(new Country() { Name = "Grenada", IsoCode = "GD", PhoneDialCode = "+1-473" });
            list.Add(new Country() { Name = "Guadeloupe", IsoCode = "GP", PhoneDialCode = "+590" });
            list.Add(new Country() { Name = "Guam", IsoCode = "GU", PhoneDialCode = "+1-671" });
            list.Add(new Country() { Name = "Guatemala", IsoCode = "GT", PhoneDialCode = "+502" });
            list.Add(new Country() { Name = "Guernsey", IsoCode = "GG", PhoneDialCode = "+44-1481" });
            list.Add(new Country() { Name = "Guinea", IsoCode = "GN", PhoneDialCode = "+224" });
            list.Add(new Country() { Name = "Guinea-Bissau", IsoCode = "GW", PhoneDialCode = "+245" });
            list.Add(new Country() { Name = "Guyana", IsoCode = "GY", PhoneDialCode = "+592" });
            list.Add(new Country() { Name = "Haiti", IsoCode = "HT", PhoneDialCode = "+509" });
            list.Add(new Country() { Name = "Honduras", IsoCode = "HN", PhoneDialCode = "+504" });
            list.Add(new Country() { Name = "Hong Kong SAR", IsoCode = "HK", PhoneDialCode = "+852" });
            list.Add(new Country() { Name = "Hungary", IsoCode = "HU", PhoneDialCode = "+36" });
            list.Add(new Country() { Name = "Iceland", IsoCode = "IS", PhoneDialCode = "+354" });
            list.Add(new Country() { Name = "India", IsoCode = "IN", PhoneDialCode = "+91" });
            list.Add(new Country() { Name = "Indonesia", IsoCode = "ID", PhoneDialCode = "+62" });
            list.Add(new Country() { Name = "Iran", IsoCode = "IR", PhoneDialCode = "+98" });
            list.Add(new Country() { Name = "Iraq", IsoCode = "IQ", PhoneDialCode = "+964" });
            list.Add(new Country() { Name = "Ireland", IsoCode = "IE", PhoneDialCode = "+353" });
            list.Add(new Country() { Name = "Isle of Man", IsoCode = "IM", PhoneDialCode = "+44-1624" });
            list.Add(new Country() { Name = "Israel", IsoCode = "IL", PhoneDialCode = "+972" });
            list.Add(new Country() { Name = "Italy", IsoCode = "IT", PhoneDialCode = "+39" });
            list.Add(new Country() { Name = "Jamaica", IsoCode = "JM", PhoneDialCode = "+1-876" });
            list.Add(new Country() { Name = "Japan", IsoCode = "JP", PhoneDialCode = "+81" });
            list.Add(new Country() { Name = "Jersey", IsoCode = "JE", PhoneDialCode = "+44-1534" });
            list.Add(new Country() { Name = "Jordan", IsoCode = "JO", PhoneDialCode = "+962" });
            list.Add(new Country() { Name = "Kazakhstan", IsoCode = "KZ", PhoneDialCode = "+7" });
            list.Add(new Country() { Name = "Kenya", IsoCode = "KE", PhoneDialCode = "+254" });
            list.Add(new Country() { Name = "Kiribati", IsoCode = "KI", PhoneDialCode = "+686" });
            list.Add(new Country() { Name = "Korea", IsoCode = "KR", PhoneDialCode = "+82" });
            list.Add(new Country() { Name = "Kosovo", IsoCode = "XK", PhoneDialCode = "+383" });
            list.Add(new Country() { Name = "Kuwait", IsoCode = "KW", PhoneDialCode = "+965" });
            list.Add(new Country() { Name = "Kyrgyzstan", IsoCode = "KG", PhoneDialCode = "+996" });
            list.Add(new Country() { Name = "Laos", IsoCode = "LA", PhoneDialCode = "+856" });
            list.Add(new Country() { Name = "Latvia", IsoCode = "LV", PhoneDialCode = "+371" });
            list.Add(new Country() { Name = "Lebanon", IsoCode = "LB", PhoneDialCode = "+961" });
            list.Add(new Country() { Name = "Lesotho", IsoCode = "LS", PhoneDialCode = "+266" });
            list.Add(new Country() { Name = "Liberia", IsoCode = "LR", PhoneDialCode = "+231" });
            list.Add(new Country() { Name = "Libya", IsoCode = "LY", PhoneDialCode = "+218" });
            list.Add(new Country() { Name = "Liechtenstein", IsoCode = "LI", PhoneDialCode = "+423" });
            list.Add(new Country() { Name = "Lithuania", IsoCode = "LT", PhoneDialCode = "+370" });
            list.Add(new Country() { Name = "Luxembourg", IsoCode = "LU", PhoneDialCode = "+352" });
            list.Add(new Country() { Name = "Macao SAR", IsoCode = "MO", PhoneDialCode = "+853" });
            list.Add(new Country() { Name = "Madagascar", IsoCode = "MG", PhoneDialCode = "+261" });
            list.Add(new Country() { Name = "Malawi", IsoCode = "MW", PhoneDialCode = "+265" });
            list.Add(new Country() { Name = "Malaysia", IsoCode = "MY", PhoneDialCode = "+60" });
            list.Add(new Country() { Name = "Maldives", IsoCode = "MV", PhoneDialCode = "+960" });
            list.Add(new Country() { Name = "Mali", IsoCode = "ML", PhoneDialCode = "+223" });
            list.Add(new Country() { Name = "Malta", IsoCode = "MT", PhoneDialCode = "+356" });
            list.Add(new Country() { Name = "Marshall Islands", IsoCode = "MH", PhoneDialCode = "+692" });
            list.Add(new Country() { Name = "Martinique", IsoCode = "MQ", PhoneDialCode = "+596" });
            list.Add(new Country() { Name = "Mauritania", IsoCode = "MR", PhoneDialCode = "+222" });
            list.Add(new Country() { Name = "Mauritius", IsoCode = "MU", PhoneDialCode = "+230" });
            list.Add(new Country() { Name = "Mayotte", IsoCode = "YT", PhoneDialCode = "+262" });
            list.Add(new Country() { Name = "Mexico", IsoCode = "MX", PhoneDialCode = "+52" });
            list.Add(new Country() { Name = "Micronesia", IsoCode = "FM", PhoneDialCode = "+691" });
            list.Add(new Country() { Name = "Moldova", IsoCode = "MD", PhoneDialCode = "+373" });
            list.Add(new Country() { Name = "Monaco", IsoCode = "MC", PhoneDialCode = "+377" });
            list.Add(new Country() { Name = "Mongolia", IsoCode = "MN", PhoneDialCode = "+976" });
            list.Add(new Country() { Name = "Montenegro", IsoCode = "ME", PhoneDialCode = "+382" });
            list.Add(new Country() { Name = "Montserrat", IsoCode = "MS", PhoneDialCode = "+1-664" });
            list.Add(new Country() { Name = "Morocco", IsoCode = "MA", PhoneDialCode = "+212" });
            list.Add(new Country() { Name = "Mozambique", IsoCode = "MZ", PhoneDialCode = "+258" });
            list.Add(new Country() { Name = "Myanmar", IsoCode = "MM", PhoneDialCode = "+95" });
            list.Add(new Country() { Name = "Namibia", IsoCode = "NA", PhoneDialCode = "+264" });
            list.Add(new Country() { Name = "Nauru", IsoCode = "NR", PhoneDialCode = "+674" });
            list.Add(new Country() { Name = "Nepal", IsoCode = "NP", PhoneDialCode = "+977" });
            list.Add(new Country() { Name = "Netherlands", IsoCode = "NL", PhoneDialCode = "+31" });
            list.Add(new Country() { Name = "New Caledonia", IsoCode = "NC", PhoneDialCode = "+687" });
            list.Add(new Country() { Name = "New Zealand", IsoCode = "NZ", PhoneDialCode = "+64" });
            list.Add(new Country() { Name = "Nicaragua", IsoCode = "NI", PhoneDialCode = "+505" });
            list.Add(new Country() { Name = "Niger", IsoCode = "NE", PhoneDialCode = "+227" });
            list.Add(new Country() { Name = "Nigeria", IsoCode = "NG", PhoneDialCode = "+234" });
            list.Add(new Country() { Name = "Niue", IsoCode = "NU", PhoneDialCode = "+683" });
            list.Add(new Country() { Name = "Norfolk Island", IsoCode = "NF", PhoneDialCode = "+672" });
            list.Add(new Country() { Name = "North Korea", IsoCode = "KP", PhoneDialCode = "+850" });
            list.Add(new Country() { Name = "North Macedonia", IsoCode = "MK", PhoneDialCode = "+389" });
            list.Add(new Country() { Name = "Northern Mariana Islands", IsoCode = "MP", PhoneDialCode = "+1-670" });
            list.Add(new Country() { Name = "Norway", IsoCode = "NO", PhoneDialCode = "+47" });
            list.Add(new Country() { Name = "Oman", IsoCode = "OM", PhoneDialCode = "+968" });
            list.Add(new Country() { Name = "Pakistan", IsoCode = "PK", PhoneDialCode = "+92" });
            list.Add(new Country() { Name = "Palau", IsoCode = "PW", PhoneDialCode = "+680" });
            list.Add(new Country() { Name = "Palestinian Authority", IsoCode = "PS", PhoneDialCode = "+970" });
            list.Add(new Country() { Name = "Panama", IsoCode = "PA", PhoneDialCode = "+507" });
            list.Add(new Country() { Name = "Papua New Guinea", IsoCode = "PG", PhoneDialCode = "+675" });
            list.Add(new Country() { Name = "Paraguay", IsoCode = "PY", PhoneDialCode = "+595" });
            list.Add(new Country() { Name = "Peru", IsoCode = "PE", PhoneDialCode = "+51" });
            list.Add(new Country() { Name = "Philippines", IsoCode = "PH", PhoneDialCode = "+63" });
            list.Add(new Country() { Name = "Pitcairn Islands", IsoCode = "PN", PhoneDialCode = "+64" });
            list.Add(new Country() { Name = "Poland", IsoCode = "PL", PhoneDialCode = "+48" });
            list.Add(new Country() { Name = "Portugal", IsoCode = "PT", PhoneDialCode = "+351" });
            list.Add(new Country() { Name = "Puerto Rico", IsoCode = "PR", PhoneDialCode = "+1-787" });
            list.Add(new Country() { Name = "Qatar", IsoCode = "QA", PhoneDialCode = "+974" });
            list.Add(new Country() { Name = "Réunion", IsoCode = "RE", PhoneDialCode = "+262" });
            list.Add(new Country() { Name = "Romania", IsoCode = "RO", PhoneDialCode = "+40" });
            list.Add(new Country() { Name = "Russia", IsoCode = "RU", PhoneDialCode = "+7" });
            list.Add(new Country() { Name = "Rwanda", IsoCode = "RW", PhoneDialCode = "+250" });
            list.Add(new Country() { Name = "Samoa", IsoCode = "WS", PhoneDialCode = "+685" });
            list.Add(new Country() { Name = "San Marino", IsoCode = "SM", PhoneDialCode = "+378" });
            list.Add(new Country() { Name = "São Tomé & Príncipe", IsoCode = "ST", PhoneDialCode = "+239" });
            list.Add(new Country() { Name = "Saudi Arabia", IsoCode = "SA", PhoneDialCode = "+966" });
            list.Add(new Country() { Name = "Senegal", IsoCode = "SN", PhoneDialCode = "+221" });
            list.Add(new Country() { Name = "Serbia", IsoCode = "RS", PhoneDialCode = "+381" });
            list.Add(new Country() { Name = "Seychelles", IsoCode = "SC", PhoneDialCode = "+248" });
            list.Add(new Country() { Name = "Sierra Leone", IsoCode = "SL", PhoneDialCode = "+232" });
            list.Add(new Country() { Name = "Singapore", IsoCode = "SG", PhoneDialCode = "+65" });
            list.Add(new Country() { Name = "Sint Maarten", IsoCode = "SX", PhoneDialCode = "+1-721" });
            list.Add(new Country() { Name = "Slovakia", IsoCode = "SK", PhoneDialCode = "+421" });
            list.Add(new Country() { Name = "Slovenia", IsoCode = "SI", PhoneDialCode = "+386" });
            list.Add(new Country() { Name = "Solomon Islands", IsoCode = "SB", PhoneDialCode = "+677" });
            list.Add(new Country() { Name = "Somalia", IsoCode = "SO", PhoneDialCode = "+252" });
            list.Add(new Country() { Name = "South Africa", IsoCode = "ZA", PhoneDialCode = "+27" });
            list.Add(new Country() { Name = "South Sudan", IsoCode = "SS", PhoneDialCode = "+211" });
            list.Add(new Country() { Name = "Spain", IsoCode = "ES", PhoneDialCode = "+34" });
            list.Add(new Country() { Name = "Sri Lanka", IsoCode = "LK", PhoneDialCode = "+94" });
            list.Add(new Country() { Name = "St Helena, Ascension, Tristan da Cunha", IsoCode = "SH", PhoneDialCode = "+290" });
            list.Add(new Country() { Name = "St. Barthélemy", IsoCode = "BL", PhoneDialCode = "+590" });
            list.Add(new Country() { Name = "St. Kitts & Nevis", IsoCode = "KN", PhoneDialCode = "+1-869" });
            list.Add(new Country() { Name = "St. Lucia", IsoCode = "LC", PhoneDialCode = "+1-758" });
            list.Add(new Country() { Name = "St. Martin", IsoCode = "MF", PhoneDialCode = "+590" });
            list.Add(new Country() { Name = "St. Pierre & Miquelon", IsoCode = "PM", PhoneDialCode = "+508" });
            list.Add(new Country() { Name = "St. Vincent & Grenadines", IsoCode = "VC", PhoneDialCode = "+1-784" });
            list.Add(new Country() { Name = "Sudan", IsoCode = "SD", PhoneDialCode = "+249" });
            list.Add(new Country() { Name = "Suriname", IsoCode = "SR", PhoneDialCode = "+597" });
            list.Add(new Country() { Name = "Svalbard & Jan Mayen", IsoCode = "SJ", PhoneDialCode = "+47" });
            list.Add(new Country() { Name = "Sweden", IsoCode = "SE", PhoneDialCode = "+46" });
            list.Add(new Country() { Name = "Switzerland", IsoCode = "CH", PhoneDialCode = "+41" });
            list.Add(new Country() { Name = "Syria", IsoCode = "SY", PhoneDialCode = "+963" });
            list.Add(new Country() { Name = "Taiwan", IsoCode = "TW", PhoneDialCode = "+886" });
            list.Add(new Country() { Name = "Tajikistan", IsoCode = "TJ", PhoneDialCode = "+992" });
            list.Add(new Country() { Name = "Tanzania", IsoCode = "TZ", PhoneDialCode = "+255" });
            list.Add(new Country() { Name = "Thailand", IsoCode = "TH", PhoneDialCode = "+66" });
            list.Add(new Country() { Name = "Timor-Leste", IsoCode = "TL", PhoneDialCode = "+670" });
            list.Add(new Country() { Name = "Togo", IsoCode = "TG", PhoneDialCode = "+228" });
            list.Add(new Country() { Name = "Tokelau", IsoCode = "TK", PhoneDialCode = "+690" });
            list.Add(new Country() { Name = "Tonga", IsoCode = "TO", PhoneDialCode = "+676" });
            list.Add(new Country() { Name = "Trinidad & Tobago", IsoCode = "TT", PhoneDialCode = "+1-868" });
            list.Add(new Country() { Name = "Tunisia", IsoCode = "TN", PhoneDialCode = "+216" });
            list.Add(new Country() { Name = "Turkey", IsoCode = "TR", PhoneDialCode = "+90" });
            list.Add(new Country() { Name = "Turkmenistan", IsoCode = "TM", PhoneDialCode = "+993" });
            list.Add(new Country() { Name = "Turks & Caicos Islands", IsoCode = "TC", PhoneDialCode = "+1-649" });
            list.Add(new Country() { Name = "Tuvalu", IsoCode = "TV", PhoneDialCode = "+688" });
            list.Add(new Country() { Name = "U.S. Outlying Islands", IsoCode = "UM", PhoneDialCode = "+246" });
            list.Add(new Country() { Name = "U.S. Virgin Islands", IsoCode = "VI", PhoneDialCode = "+1-340" });
            list.Add(new Country() { Name = "Uganda", IsoCode = "UG", PhoneDialCode = "+256" });
            list.Add(new Country() { Name = "Ukraine", IsoCode = "UA", PhoneDialCode = "+380" });
            list.Add(new Country() { Name = "United Arab Emirates", IsoCode = "AE", PhoneDialCode = "+971" });
            list.Add(new Country() { Name = "United Kingdom", IsoCode = "GB", PhoneDialCode = "+44" });
            list.Add(new Country() { Name = "United States", IsoCode = "US", PhoneDialCode = "+1" });
            list.Add(new Country() { Name = "Uruguay", IsoCode = "UY", PhoneDialCode = "+598" });
            list.Add(new Country() { Name = "Uzbekistan", IsoCode = "UZ", PhoneDialCode = "+998" });
            list.Add(new Country() { Name = "Vanuatu", IsoCode = "VU", PhoneDialCode = "+678" });
            list.Add(new Country() { Name = "Vatican City", IsoCode = "VA", PhoneDialCode = "+379" });
            list.Add(new Country() { Name = "Venezuela", IsoCode = "VE", PhoneDialCode = "+58" });
            list.Add(new Country() { Name = "Vietnam", IsoCode = "VN", PhoneDialCode = "+84" });
            list.Add(new Country() { Name = "Wallis & Futuna", IsoCode = "WF", PhoneDialCode = "+681" });
            list.Add(new Country() { Name = "Yemen", IsoCode = "YE", PhoneDialCode = "+967" });
            list.Add(new Country() { Name = "Zambia", IsoCode = "ZM", PhoneDialCode = "+260" });
            list.Add(new Country() { Name = "Zimbabwe", IsoCode = "ZW", PhoneDialCode = "+263" });

            return list;
        }

		public bool IsFirstNameValid
		{
			get
			{
				// Null, empty and whitespace-only names are invalid; anything else passes.
				return !string.IsNullOrWhiteSpace(FirstName);
			}
		}

		public bool IsLastNameValid
		{
			get
			{
				return !string.IsNullOrWhiteSpace(LastName);
			}
		}

        /// <summary>
        /// Reflects whatever the format check returns for the current PhoneNumber value.
        /// </summary>
        public bool IsPhoneNumberValid => IsEnteredPhoneNumberHasTheAppropriateFormat(PhoneNumber) == true ? true : false;

        /// <summary>
        /// Tests the current PhoneNumber property value. It returns true when the value holds at
        /// least one non-letter and at least one digit: "+44 20" passes, while "abc", "+" and the
        /// empty string fail. Any exception is reported as false.
        /// </summary>
        private bool IsEnteredPhoneNumberHasTheAppropriateFormat(string phoneNumber)
        {
            try
            {
                phoneNumber = PhoneNumber;

                if (phoneNumber != null)
                {
                    if (phoneNumber.Any(x => !char.IsLetter(x)))
                    {
                        if (phoneNumber.Any(y => char.IsDigit(y)))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }   
        }

        /// <summary>
        /// Validate still raises a change notice under this property's name.
        /// </summary>
        private bool IsEmailAddressValid => IsValidEmail(EmailAddress) == true ? true : false;

		private bool IsValidEmail(string email)
		{
			try
			{
				var trimmedEmail = (email ?? string.Empty).Trim();

				// A trailing dot and empty input are rejected before parsing. On the empty string
				// EndsWith returns false, so the second test is the one that catches it.
				if (trimmedEmail.EndsWith(".") || string.IsNullOrEmpty(trimmedEmail))
				{
					return false;
				}
				// MailAddress throws FormatException for malformed input, and the catch below
				// turns that into false.
				var addr = new System.Net.Mail.MailAddress(trimmedEmail);
				return addr.Address == trimmedEmail;
			}
			catch
			{
				return false;
			}
		}

		public bool IsSelectedCountryValid
		{
			get
			{
                // The null test comes first so the later tests never dereference a null selection.
                // The selected name must match an entry in a freshly built country list.
                if (SelectedCountry == null || string.IsNullOrWhiteSpace(SelectedCountry.Name) || !CountryList.Where(x => x.Name == SelectedCountry.Name).Any())
                    return false;
                return true;                    
            }
		}

		public bool IsSportTypeValid
		{
			get
			{
                // Short-circuit order prevents dereferencing a null selection. The SportType
                // string must match a member name of the sport enum, so a Sport built from an
                // unknown name is invalid.
                if (SelectedSportType == null || string.IsNullOrWhiteSpace(SelectedSportType.SportType) || !SportTypes.Where(x => x.SportType == SelectedSportType.SportType).Any())
                    return false;                
                return true;
            }
		}

		/// <summary>
		/// Computes nothing itself. It only raises change notices for the six validity properties,
		/// so bound views call their getters again and get fresh results.
		/// </summary>
		public void Validate()
		{
			OnPropertyChanged("IsFirstNameValid");
			OnPropertyChanged("IsLastNameValid");
			OnPropertyChanged("IsPhoneNumberValid");
			OnPropertyChanged("IsEmailAddressValid");
			OnPropertyChanged("IsSelectedCountryValid");
			OnPropertyChanged("IsSportTypeValid");
		}

        #endregion
    }
}
