/*
 * Maps response ids returned by the payment API to a short message and a longer description, kept
 * in two static tables: one for success codes and one for error codes. Callers test an id with
 * isSuccessMessage or isErrorMessage, or fetch its text with getMessage. getMessage looks in the
 * success table first and falls back to the error table. Ids found in neither table get a generic
 * "Something went wrong" entry rather than an exception.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.DralaVan.Constants
{
    /// <summary>
    /// Static lookup holder; the two tables are filled once, when the class is first used.
    /// </summary>
    class APIResponseMessages
    {
        /// <summary>
        /// The "BPEXC_190" key sits in this table, so callers treat it as a success even though its
        /// prefix matches the error codes. Keys use the default case-sensitive string comparison,
        /// so "m_200" is not found. A repeated key in either initializer would make Add throw when
        /// the class is first used.
        /// </summary>
        public static Dictionary<string, ResponseMessageDescription> responseSuccessMessages = new Dictionary<string, ResponseMessageDescription>
        {
            { "M_200", new ResponseMessageDescription(){message = "Payment successful",description = "This message and message id will be returned after a successful payment process"}},
            { "M_201", new ResponseMessageDescription(){message = "Payment with discount successful",description = "This message and message id will return after a successful payment process which involved discount (may be 100% discount, therefore zero payment amount)"}},
            { "M_202", new ResponseMessageDescription(){message = "Redeem successful",description = "This message and message id will return after a successful reward redemption process"}},
            { "M_204", new ResponseMessageDescription(){message = "Reversed successfully",description = "This message and message id will return after a successful reversal process"}},
            { "M_205", new ResponseMessageDescription(){message = "In-app purchase successful",description = "(This message for in app purchases only, will not be seen for in store (at counter) transactions)"}},
            { "M_210", new ResponseMessageDescription(){message = "Loyalty-only successful",description = "Loyalty-only barcode has been registered"}},
            { "M_211", new ResponseMessageDescription(){message = "Loyalty-only with discount successful",description = "Loyalty-only barcode has been registered. Discount was available for the basket, and has been applied."}},
            { "M_212", new ResponseMessageDescription(){message = "Basket registered successfully",description = "Registration of basket completed successfully"}},
            { "BPEXC_190", new ResponseMessageDescription(){message = "Basket has already been closed",description = "Basket has already been closed"}},
            { "M_213", new ResponseMessageDescription(){message = "Basket registration non-evdaren successful",description = "Registration of basket (non-evdaren) completed successfully"}}
        };
        /// <summary>
        /// Several entries carry an empty description, so callers should not depend on description
        /// holding text.
        /// </summary>
        public static Dictionary<string, ResponseMessageDescription> responseErrorMessages = new Dictionary<string, ResponseMessageDescription>
        {
            { "BPEXC_181",new ResponseMessageDescription(){message = "Redeem expired or already redeemed",description = "Trying to redeem the same item more than once."}},
            { "BPEXC_180",new ResponseMessageDescription(){message = "Invalid redeem voucher",description = "Voucher is expired, or for the wrong product code, or has been removed by the Evdaren administrator."}},
            { "BPEXC_178",new ResponseMessageDescription(){message = "Basket item amount and total amount mismatch",description = "Value in the detail section not matching with the sum of items totals with in the basket."}},
            { "BPEXC_174",new ResponseMessageDescription(){message = "Invalid retailer ID",description = "Invalid retailer ID / Client ID"}},
            { "BPEXC_173",new ResponseMessageDescription(){message = "Invalid API key",description = "Invalid API key"}},
            { "BPEXC_172",new ResponseMessageDescription(){message = "Missing parameters",description = "Missing any mandatory fields"}},
            { "BPEXC_171",new ResponseMessageDescription(){message = "Invalid request",description = "Malformed XML"}},
            { "BPEXC_161",new ResponseMessageDescription(){message = "Exceeded daily limit",description = "User’s daily limit (if in place) have been exceeded"}},
            { "BPEXC_160",new ResponseMessageDescription(){message = "Customer bank or Evdaren declined payment",description = "Customer account has insufficient funds or the basket has a blacklisted PLU/SKU"}},
            { "BPEXC_150",new ResponseMessageDescription(){message = "Invalid barcode",description = "Not a valid barcode, does not start with 4040, 4041 or fails check digit test"}},
            { "BPEXC_151",new ResponseMessageDescription(){message = "Barcode reuse limited",description = "Barcode reuse is limited to once for voucher barcodes, three times for identification barcodes"}},
            { "BPEXC_152",new ResponseMessageDescription(){message = "Invalid barcode – not current",description = "Barcode is not found amongst those currently issued to clients"}},
            { "BPEXC_153",new ResponseMessageDescription(){message = "Invalid barcode – has expired",description = "Barcode was valid but is no longer current"}},
            { "BPEXC_001",new ResponseMessageDescription(){message = "Business process error",description = "Any type of other exceptions which is handled within ePOS API"}},
            { "BPEXC_100",new ResponseMessageDescription(){message = "System error",description = "Any type of other exceptions which are not handled within ePOS API"}},
            { "BPEXC_170",new ResponseMessageDescription(){message = "Transaction duplication fail",description = "Transaction looks like a duplicate transaction (same tillID and/or TIllTransactionID)"}},
            { "BPEXC_182",new ResponseMessageDescription(){message = "Invalid basket ID in persistence section",description = ""}},
            { "BPEXC_183",new ResponseMessageDescription(){message = "Request without barcode",description = ""}},
            { "BPEXC_184",new ResponseMessageDescription(){message = "Missing till timestamp",description = ""}},
            { "BPEXC_185",new ResponseMessageDescription(){message = "Missing till transaction ID",description = ""}},
            { "BPEXC_186",new ResponseMessageDescription(){message = "Action previously processed",description = ""}},
            { "BPEXC_187",new ResponseMessageDescription(){message = "Invalid till timestamp",description = ""}},
            { "BPEXC_188",new ResponseMessageDescription(){message = "Unexpected server error",description = ""}}
        };

        /// <summary>
        /// A null messageId makes ContainsKey throw ArgumentNullException; getMessage has the same
        /// limit because it calls this first.
        /// </summary>
        public static bool isSuccessMessage(string messageId)
        {

            return responseSuccessMessages.ContainsKey(messageId);
        }
        public static bool isErrorMessage(string messageId)
        {

            return responseErrorMessages.ContainsKey(messageId);
        }

        /// <summary>
        /// Always returns an entry; the caller cannot tell an unknown id from a real one except by
        /// comparing the message text.
        /// </summary>
        public static ResponseMessageDescription getMessage(string messageId)
        {
            // The success table wins when an id is in both. For example, "M_200" resolves to the
            // success table, while "BPEXC_150" and an unknown id such as "X_1" both go to the
            // error table.
            var responseDictionary = isSuccessMessage(messageId) ? responseSuccessMessages : responseErrorMessages;


            // The error table is the default choice, so this check catches ids found in neither
            // table. For example, "X_1" fails here and gets the fallback.
            if (responseDictionary == null || !responseDictionary.ContainsKey(messageId))
            {
                // A new fallback object is built on every miss, so a caller changing it does not
                // affect later lookups.
                return new ResponseMessageDescription() { message = "Something went wrong", description = "" };
            }

            // Returns the shared instance stored in the table, so a caller that changes its fields
            // changes it for every later lookup.
            return responseDictionary[messageId];
        }
    }
    /// <summary>
    /// Plain pair of public fields with no validation; either field may be null when a caller
    /// creates one.
    /// </summary>
    public class ResponseMessageDescription
    {
        public string message;
        public string description;
    }
}
