/*
 * Editable view model for one password policy. LoadData copies a server policy object into
 * bindable properties, turning lifetimes from seconds into whole days; SaveChanges checks the
 * name, builds a new policy object with clamped values, sends it to the server as a create or a
 * modify through the parent list's connection, and then treats it as the stored state. HasChanges
 * compares each property with the stored policy, and IsNewPolicy holds while none is stored. The
 * parent list supplies the connection, the window and the sibling entries used for the
 * duplicate-name check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.Config
{
    internal class PasswordPolicyModel : ViewModelBase
    {
        private PasswordPolicyListModel m_parent;
        private const int DescriptionMaxLength = 1024;
        private const int PwdLengthLowerLimit = 1;
        private const int PwdLengthUpperLimit = 255;
        private const int CharTypesLowerLimit = 1;
        private const int CharTypesUpperLimit = 4;
        /// <summary>
        /// Seconds in one day, 86400, used for the day and second conversions below.
        /// </summary>
        private const int DaySecondConversion = 24 * 60 * 60;

        public PasswordPolicyModel( PasswordPolicyListModel parent, UserManagementPasswordPolicy policy = null )
        {
            m_parent = parent;
            Policy = policy;
            LoadData();
        }


        public UserManagementPasswordPolicy Policy { get; private set; }

        /// <summary>
        /// Stays true until SaveChanges succeeds and assigns Policy.
        /// </summary>
        public bool IsNewPolicy => Policy == null;

        /// <summary>
        /// The default policy is recognised by its stored name; a new policy is never the default
        /// one.
        /// </summary>
        internal bool IsDefaultPolicy => !IsNewPolicy && string.Equals( Policy.Name, at.Get( "-1783949439" ) );

        /// <summary>
        /// All other entries in the parent list, used to reject duplicate names on save.
        /// </summary>
        private IEnumerable<PasswordPolicyModel> Siblings => m_parent.Policies.Where( p => p != this );


        #region Common
        [Category( "common" )]
        public string Name
        {
            get { return GetValue<string>( at.Get( "-1783941960" ) ); }
            set { SetValue( value, at.Get( "-1783941960" ) ); }
        }

        [Category( "common" )]
        public string Description
        {
            get { return GetValue<string>( at.Get( "-1783941891" ) ); }
            set { SetValue( value, at.Get( "-1783941891" ) ); }
        }
        #endregion

        #region PasswordRequirements
        [Category( "passwordrequirements" )]
        public uint MaxLength
        {
            get { return GetValue<uint>( at.Get( "-1783949417" ) ); }
            set { SetValue( value, at.Get( "-1783949417" ) ); }
        }

        [Category( "passwordrequirements" )]
        public uint MinLength
        {
            get { return GetValue<uint>( at.Get( "-1783949337" ) ); }
            set { SetValue( value, at.Get( "-1783949337" ) ); }
        }

        [Category( "periodofvalidity" )]
        public uint MaxLifetimeInDays
        {
            get { return GetValue<uint>( at.Get( "-1783949321" ) ); }
            set { SetValue( value, at.Get( "-1783949321" ) ); }
        }

        [Category( "periodofvalidity" )]
        public uint MinLifetimeInDays
        {
            get { return GetValue<uint>( at.Get( "-1783949361" ) ); }
            set { SetValue( value, at.Get( "-1783949361" ) ); }
        }

        [Category( "passwordrequirements" )]
        public uint CompareLastPasswords
        {
            get { return GetValue<uint>( at.Get( "-1783950297" ) ); }
            set { SetValue( value, at.Get( "-1783950297" ) ); }
        }

        [Category( "passwordrequirements" )]
        public uint CompareUserDataLenth
        {
            get { return GetValue<uint>( at.Get( "-1783950280" ) ); }
            set { SetValue( value, at.Get( "-1783950280" ) ); }
        }

        [Category( "invalidlogins" )]
        public uint LockoutDuration
        {
            get { return GetValue<uint>( at.Get( "-1783950307" ) ); }
            set { SetValue( value, at.Get( "-1783950307" ) ); }
        }

        [Category( "invalidlogins" )]
        public uint LockoutObservationWindow
        {
            get { return GetValue<uint>( at.Get( "-1783950229" ) ); }
            set { SetValue( value, at.Get( "-1783950229" ) ); }
        }

        [Category( "invalidlogins" )]
        public uint MaxFailedAttemps
        {
            get { return GetValue<uint>( at.Get( "-1783950264" ) ); }
            set { SetValue( value, at.Get( "-1783950264" ) ); }
        }

        [Category( "passwordrequirements" )]
        public uint MinCharTypes
        {
            get { return GetValue<uint>( at.Get( "-1783950175" ) ); }
            set { SetValue( value, at.Get( "-1783950175" ) ); }
        }

        public uint CompareDictionaryLength
        {
            get { return GetValue<uint>( at.Get( "-1783950158" ) ); }
            set { SetValue( value, at.Get( "-1783950158" ) ); }
        }

        #endregion

        public void SaveChanges()
        {
            // A failed name check returns without saving and without an exception; the warning has
            // already been shown.
            if( !CheckNameAndShowErrorBeforeSave() )
            {
                return;
            }

            // An existing policy is always sent under its stored name, so Name is sent only for
            // new ones. Description is cut to 1024 characters; MaxLength is clamped to 1..255 and
            // MinLength to that range and then to the raw MaxLength, so Max 8 and Min 12 become 8
            // and 8. With a nonzero maximum lifetime the minimum is capped at it: Max 90 and Min
            // 120 days send 7776000 seconds for both. MinCharTypes is clamped to 1..4.
            UserManagementPasswordPolicy policy = new UserManagementPasswordPolicy
            {
                Name = IsNewPolicy ? Name : Policy.Name,
                Description = Description?.Length > DescriptionMaxLength ? Description.Substring( 0, DescriptionMaxLength ) : ( Description ?? string.Empty ),
                MaxLength = GetBoundedValue( MaxLength, PwdLengthLowerLimit, PwdLengthUpperLimit ),
                MinLength = Math.Min( MaxLength, GetBoundedValue( MinLength, PwdLengthLowerLimit, PwdLengthUpperLimit ) ),
                MaxLifetime = DaysToSeconds( MaxLifetimeInDays ),
                MinLifetime = DaysToSeconds( MaxLifetimeInDays > 0 ? Math.Min( MaxLifetimeInDays, MinLifetimeInDays ) : MinLifetimeInDays ),
                CompareLastPasswords = CompareLastPasswords,
                CompareUserDataLenth = CompareUserDataLenth,
                LockoutDuration = LockoutDuration,
                LockoutObservationWindow = LockoutObservationWindow,
                MaxFailedAttemps = MaxFailedAttemps,
                MinCharTypes = GetBoundedValue( MinCharTypes, CharTypesLowerLimit, CharTypesUpperLimit ),
                CompareDictionaryLength = CompareDictionaryLength
            };

            if( IsNewPolicy )
            {
                m_parent.Connection.CreatePasswordPolicy( policy );
            }
            else
            {
                m_parent.Connection.ModifyPasswordPolicy( policy );
            }

            // Runs only after the server call returned; reloading shows the clamped values that
            // were sent, so HasChanges then compares against them.
            Policy = policy;
            LoadData();
            RaisePropertyChanged( at.Get( "-1783950192" ) );
        }

        /// <summary>
        /// Save is offered only when something differs from the stored policy and the name is not
        /// empty.
        /// </summary>
        public bool CanSaveChanges() => HasChanges && IsValid;


        private bool CheckNameAndShowErrorBeforeSave()
        {
            // The default policy skips all name checks, because its Name holds a display value
            // rather than its stored name.
            if( IsDefaultPolicy )
            {
                return true;
            }

            // The pattern is matched case-insensitively.
            if( !Regex.IsMatch( Name, at.Get( "-1783947177" ), RegexOptions.IgnoreCase ) )
            {
                Message.Warning( m_parent.Window, tr._( "passwordpolicies.message.invalid_name" ) );
                return false;
            }
            else if( !IsDefaultPolicy && string.Equals( Name, at.Get( "-1783949439" ) ) || string.Equals( Name, at.Get( "-1783950027" ) ) )
            {
                Message.Warning( m_parent.Window, tr._( "passwordpolicies.message.reserved_name", Name ) );
                return false;
            }
            else if( Siblings?.Any( s => string.Equals( s.Name, Name ) ) == true )
            {
                Message.Warning( m_parent.Window, tr._( "passwordpolicies.message.duplicte_name", Name ) );
                return false;
            }
            return true;
        }

        public bool IsValid
        {
            get
            {
                // A null or empty name is the only condition that makes an entry invalid.
                if( string.IsNullOrEmpty( Name ) )
                {
                    return false;
                }

                return true;
            }
        }

        public bool HasChanges
        {
            get
            {
                if( IsNewPolicy )
                {
                    return true;
                }
                else if( !IsDefaultPolicy && !string.Equals( Name, Policy.Name ) )
                {
                    return true;
                }
                else if( !string.Equals( Description, Policy.Description ) )
                {
                    return true;
                }
                else if( MaxLength != Policy.MaxLength )
                {
                    return true;
                }
                else if( MinLength != Policy.MinLength )
                {
                    return true;
                }
                else if( CompareLastPasswords != Policy.CompareLastPasswords )
                {
                    return true;
                }
                else if( CompareUserDataLenth != Policy.CompareUserDataLenth )
                {
                    return true;
                }
                else if( LockoutDuration != Policy.LockoutDuration )
                {
                    return true;
                }
                else if( LockoutObservationWindow != Policy.LockoutObservationWindow )
                {
                    return true;
                }
                else if( MaxFailedAttemps != Policy.MaxFailedAttemps )
                {
                    return true;
                }
                else if( MinCharTypes != Policy.MinCharTypes )
                {
                    return true;
                }
                else if( CompareDictionaryLength != Policy.CompareDictionaryLength )
                {
                    return true;
                }
                else if( MaxLifetimeInDays != SecondsToDays( Policy.MaxLifetime ) )
                {
                    return true;
                }
                else if( MinLifetimeInDays != SecondsToDays( Policy.MinLifetime ) )
                {
                    return true;
                }

                return false;
            }
        }


        /// <summary>
        /// Discards unsaved edits by copying the stored policy values back; a new entry returns to
        /// its defaults.
        /// </summary>
        internal void Reload()
        {
            LoadData();
        }
        private void LoadData()
        {
            if( Policy != null )
            {
                // The default policy is shown under a different name from the one stored on the
                // server.
                Name = IsDefaultPolicy ? at.Get( "-1783950027" ) : Policy.Name;
                Description = Policy.Description;
                MaxLength = Policy.MaxLength;
                MinLength = Policy.MinLength;
                MaxLifetimeInDays = SecondsToDays( Policy.MaxLifetime );
                MinLifetimeInDays = SecondsToDays( Policy.MinLifetime );
                CompareLastPasswords = Policy.CompareLastPasswords;
                CompareUserDataLenth = Policy.CompareUserDataLenth;
                LockoutDuration = Policy.LockoutDuration;
                LockoutObservationWindow = Policy.LockoutObservationWindow;
                MaxFailedAttemps = Policy.MaxFailedAttemps;
                MinCharTypes = Policy.MinCharTypes;
                CompareDictionaryLength = Policy.CompareDictionaryLength;
            }
            else
            {
                // Values not set here keep their default of zero.
                Name = string.Empty;
                Description = string.Empty;
                MinCharTypes = 1;
                MinLength = 5;
                MaxLength = 20;
            }
        }

        /// <summary>
        /// Integer division drops any part of a day: 129600 seconds give 1 day.
        /// </summary>
        private uint SecondsToDays( uint secs ) => secs / DaySecondConversion;

        /// <summary>
        /// In an unchecked context, values above 49710 days exceed the uint range and wrap around.
        /// </summary>
        private uint DaysToSeconds( uint days ) => days * DaySecondConversion;

        private uint GetBoundedValue( uint value, uint min, uint max )
        {
            // Clamps value into min..max: with limits 1 and 4, 0 becomes 1 and 7 becomes 4.
            return Math.Min( max, Math.Max( min, value ) );
        }

    }
}
