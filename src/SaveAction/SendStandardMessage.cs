/*
 * A form save action that sends a configured standard message through the email campaign client
 * API when a form is submitted. Execute checks that MessageId is set and then calls Send. Send
 * loads the message, turns CustomTokens into a dictionary by replacing [FieldName] placeholders
 * with the submitted values, resolves a recipient and hands everything to ClientApi. The recipient
 * is found in this order: a fixed Receiver address, then an email-valued form field, then the
 * tracked visitor's contact. QueryState shows the action only when the module reports at least one
 * manager root.
 */
using System;
using System.Collections.Generic;

using Sitecore.Annotations;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Modules.EmailCampaign;
using Sitecore.Modules.EmailCampaign.Core;
using Sitecore.Modules.EmailCampaign.Messages;
using Sitecore.Modules.EmailCampaign.Recipients;
using Sitecore.Modules.EmailCampaign.Validators;
using Sitecore.Modules.EmailCampaign.Xdb;
using Sitecore.WFFM.Abstractions.Actions;
using Sitecore.WFFM.Abstractions.Dependencies;
using Sitecore.WFFM.Abstractions.Shared;
using Sitecore.WFFM.Actions.Base;

namespace Sitecore.WFFM.Exm.SaveAction
{
    using System.Linq;
    
    using Sitecore;
    using Sitecore.Analytics;
    using Sitecore.Diagnostics;
    
    public class SendStandardMessage : WffmSaveAction
    {
        private readonly IResourceManager _resourceManager;
        private readonly RegexValidator _emailRegexValidator;

        /// <summary>
        /// The configuration factory builds the validator from its "emailRegexValidator" entry. The
        /// true flag makes the factory fail at once if that entry cannot be created.
        /// </summary>
        public SendStandardMessage()
            : this(DependenciesManager.ResourceManager, (RegexValidator)Factory.CreateObject("emailRegexValidator", true))
        {
        }

        [UsedImplicitly]
        public SendStandardMessage(IResourceManager resourceManager, RegexValidator emailRegexValidator)
        {
            Assert.IsNotNull(resourceManager, "resourceManager");
            Assert.ArgumentNotNull(emailRegexValidator, "emailRegexValidator");

            _resourceManager = resourceManager;
            _emailRegexValidator = emailRegexValidator;
        }

        /// <summary>
        /// Holds name=value pairs separated by '&amp;', for example "greeting=Hi
        /// [Name]&amp;code=42".
        /// </summary>
        public string CustomTokens { get; set; }

        public string MessageId { get; set; }

        /// <summary>
        /// When this is set, the lookup uses only this address and ignores the form fields and the
        /// tracked contact.
        /// </summary>
        public string Receiver { get; set; }

        /// <summary>
        /// Picks a synchronous SendingManager over an AsyncSendingManager, and its negation is
        /// passed to ClientApi in Send.
        /// </summary>
        public bool WaitForConfirmation { get; set; }

        protected bool IsEcmInstalled
        {
            get
            {
                // Short-circuit order matters here, because Instance is dereferenced only after
                // IsEcmInstalled and the null check both pass.
                return EcmClientApiWrapper.IsEcmInstalled && EcmClientApiWrapper.Instance != null && EcmClientApiWrapper.Instance.GetAllManagerRoots().Count > 0;
            }
        }

        public override void Execute(ID formId, AdaptedResultList adaptedFields, ActionCallContext actionCallContext = null, params object[] data)
        {
            if (string.IsNullOrEmpty(MessageId))
            {
                // An empty MessageId fails before any lookup, using localized resource strings for
                // the error text.
                throw new ArgumentException(string.Format("{0}: {1}", _resourceManager.GetString("SEND_MESSAGE_ACTION"), _resourceManager.GetString("MESSAGE_IS_NOT_SET")));
            }
            Send(adaptedFields);
        }

        public virtual SendingManager GetSendingManager(MessageItem message)
        {
            return WaitForConfirmation ? new SendingManager(message) : new AsyncSendingManager(message);
        }

        public override ActionState QueryState(ActionQueryContext queryContext)
        {
            // Hidden is the default, so a failed or throwing installation check leaves the action
            // hidden, with only a logged warning.
            ActionState result = ActionState.Hidden;

            try
            {
                if(IsEcmInstalled)
                    result = ActionState.Enabled;
            }
            catch (Exception ex)
            {
                Log.Warn("Cannot check if Ecm is installed", ex, this);
            }

            return result;
        }

        protected IDictionary<string, object> ExpandCustomTokens(MessageItem message, AdaptedResultList fields)
        {
            var resultList = new Dictionary<string, object>();

            if (string.IsNullOrEmpty(CustomTokens))
            {
                return resultList;
            }

            // For example, with a field Name="Ann", "greeting=Hi [Name]&code=42" becomes
            // {greeting: "Hi Ann", code: "42"}.
            var customTokens = StringUtil.GetNameValues(CustomTokens, '=', '&');

            // Values are rewritten in the parsed collection first and then copied key by key into
            // the returned dictionary.
            foreach (var key in customTokens.AllKeys)
            {
                customTokens[key] = ExpandTokens(customTokens[key], fields);                
            }

            foreach (var key in customTokens.AllKeys)
            {
                resultList.Add(key, customTokens[key]);
            }

            return resultList;
        }

        /// <summary>
        /// Returns an empty string for a null or empty value and leaves the value unchanged when
        /// there are no fields. Replacement is literal and case-sensitive and runs field by field,
        /// so text inserted for one field can itself be replaced by a later field's placeholder.
        /// </summary>
        protected string ExpandTokens(string value, AdaptedResultList fields)
        {
            var result = value;
            if (string.IsNullOrEmpty(result))
            {
                return string.Empty;
            }

            if (fields == null)
            {
                return result;
            }

            foreach (AdaptedControlResult field in fields)
            {
                result = result.Replace("[" + field.FieldName + "]", field.Value);
            }

            return result;
        }

        protected void Send(AdaptedResultList fields)
        {
            var message = EcmClientApiWrapper.Instance.GetMessage(this.MessageId);
            if (message == null)
            {
                throw new ArgumentException(string.Format("{0}: {1}", _resourceManager.GetString("SEND_MESSAGE_ACTION"), _resourceManager.GetString("MESSAGE_IS_NOT_SET")));
            }

            // Tokens are expanded before the recipient is resolved, so a token error surfaces
            // before any contact lookup or email update.
            var customTokens = ExpandCustomTokens(message, fields);
            var recipientId = GetRecipientId(fields);
            // A null recipient covers an unknown Receiver address and the case where no tracked
            // contact exists.
            if (recipientId == null)
            {
                throw new ArgumentException(string.Format("{0}: {1}", _resourceManager.GetString("SEND_MESSAGE_ACTION"), _resourceManager.GetString("CONTACT_IS_NOT_FOUND")));
            }

            ClientApi.SendStandardMessage(message.MessageId, recipientId, !WaitForConfirmation, customTokens);
        }

        protected virtual RecipientId GetRecipientId(AdaptedResultList fields)
        {
            if (!string.IsNullOrEmpty(Receiver))
            {
                // An unknown Receiver address yields null, with no fallback to the form fields.
                var xdbContactId = GetXdbContactId(Receiver);
                if (xdbContactId != null)
                {
                    return xdbContactId;
                }

                return null;
            }

            string email = null;

            try
            {
                // An exception from the validator is only logged, and the lookup carries on as if
                // no email was found.
                email = GetEmailAddressFromFields(fields);
            }
            catch (Exception ex)
            {
                Log.Warn("Cannot identify valid email address", ex, this);
            }

            XdbContactId currentContactId = null;
            if (Tracker.Current != null && Tracker.Current.Contact != null)
            {
                currentContactId = new XdbContactId(Tracker.Current.Contact.ContactId);
                // With a tracked contact and no email in the form, that contact is the recipient.
                if (email == null)
                {
                    return currentContactId;
                }
            }

            // An email that already belongs to a stored contact takes priority over the tracked
            // visitor.
            var dbContactId = GetXdbContactId(email);
            if (dbContactId != null)
            {
                return dbContactId;
            }

            try
            {
                // Otherwise the found email is attached to the tracked contact, which is then
                // returned; that contact is null when no tracker contact exists.
                RecipientRepository.GetDefaultInstance().UpdateRecipientEmail(currentContactId, email);
            }
            catch (Exception ex)
            {
                Log.Warn("Cannot update contact email address", ex, this);
            }

            return currentContactId;
        }

        protected virtual string GetEmailAddressFromFields(AdaptedResultList fields)
        {
            // The first field, in list order, whose non-empty value passes the configured regex
            // wins.
            var foundEmail = fields.FirstOrDefault(x => !string.IsNullOrEmpty(x.Value) && _emailRegexValidator.IsValid(x.Value));
            if (foundEmail != null)
            {
                return foundEmail.Value;
            }

            return null;
        }

        private XdbContactId GetXdbContactId(string email)
        {
            try
            {
                // Any failure in the lookup is logged and treated like "no contact", so callers
                // only ever see null.
                var anonymousId = ClientApi.GetAnonymousIdFromEmail(email);

                if (anonymousId.HasValue)
                {
                    return new XdbContactId(anonymousId.Value);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Cannot check existing contact for email address", ex, this);
            }

            return null;
        }
    }
}
