/*
 * Resolves a manually scanned code against the order selected on the line and reports the outcome
 * as a ManualScannerLookupState, plus any found row and GS1 content. It first asks the database
 * for rows of that order that match the scan. A single matching row is returned with GS1 data,
 * taken from the crypto code table when the row has a positive CriptoId and otherwise decoded from
 * the stored or scanned code. With no matching row, a second lookup for crypto code ids tells a
 * scan with a known crypto code apart from one without. A null list from any database call ends
 * with DbError.
 */
using System.Collections.Generic;
using Common;
using DB_SQL;

namespace Devices
{
    public static class ManualScannerResolver
    {
        /// <summary>
        /// More than one match at a stage ends with ResultMany, Gs1Many or BarCodeMany. Result is
        /// filled only once a single row is found, and GS1Result is filled only on Ok.
        /// </summary>
        public static ManualScannerLookupResult FindItemInCurrentOrder(MainParameters mParam, DB_SQL_Class mSql, ProductionOrderInfo selectedProduction, string scannerData, bool isDeleted)
        {
            var result = new ManualScannerLookupResult();
            if (mSql == null || selectedProduction == null || selectedProduction.order == null || selectedProduction.production == null)
            {
                result.State = ManualScannerLookupState.DbError;
                return result;
            }

            // isQS is true when the production's isUseUuid is positive. It is passed negated to
            // the crypto id lookup below.
            bool isQS = selectedProduction.production.isUseUuid > 0;
            long idOrder = selectedProduction.order.ID;
            bool isGs1 = false;

            List<Results> resultsDB = mSql.GetInfoFromScannerData(mParam.LineID, idOrder, scannerData, isDeleted);
            if (resultsDB == null)
            {
                result.State = ManualScannerLookupState.DbError;
                return result;
            }

            if (resultsDB.Count > 1)
            {
                result.State = ManualScannerLookupState.ResultMany;
                return result;
            }

            if (resultsDB.Count == 1)
            {
                result.Result = resultsDB[0];
                // A zero or negative CriptoId becomes 0, which skips the crypto code lookup.
                result.CriptoCodeID = result.Result.CriptoId > 0 ? result.Result.CriptoId : 0;

                if (result.CriptoCodeID > 0)
                {
                    List<GS1_Content> cripto = mSql.GetCroptoCodes((int)result.CriptoCodeID);
                    if (cripto == null)
                    {
                        result.State = ManualScannerLookupState.DbError;
                        return result;
                    }

                    if (cripto.Count > 1)
                    {
                        result.State = ManualScannerLookupState.Gs1Many;
                        return result;
                    }

                    // An empty crypto list is not an error. GS1Result stays unset and the fallback
                    // below builds it.
                    if (cripto.Count == 1)
                    {
                        result.GS1Result = cripto;
                    }
                }

                if (result.GS1Result == null || result.GS1Result.Count == 0)
                {
                    result.GS1Result = BuildGs1Result(result.Result.CameraData, scannerData);
                }

                result.State = ManualScannerLookupState.Ok;
                return result;
            }

            // Reached only when the order lookup found no row. Worked case: ids [42] give
            // NotFoundInSelectedOrderButGs1Exists, [0] or an empty list give
            // NotFoundInSelectedOrder, and [5, 9] give BarCodeMany.
            List<int> criptoId = mSql.GetCriptoIdFromScannerData(scannerData, !isQS, (int)idOrder);
            if (criptoId == null)
            {
                result.State = ManualScannerLookupState.DbError;
                return result;
            }

            if (criptoId.Count > 1)
            {
                result.State = ManualScannerLookupState.BarCodeMany;
                return result;
            }

            if (criptoId.Count == 1 && criptoId[0] > 0)
            {
                isGs1 = true;
            }

            result.State = isGs1 ? ManualScannerLookupState.NotFoundInSelectedOrderButGs1Exists : ManualScannerLookupState.NotFoundInSelectedOrder;
            return result;
        }

        private static List<GS1_Content> BuildGs1Result(string storedCode, string scannerData)
        {
            // The stored CameraData is used when it has text. The raw scan is decoded only when
            // CameraData is blank.
            string sourceCode = !string.IsNullOrWhiteSpace(storedCode) ? storedCode : scannerData;
            GS1_Content content = GS1_Content.DecodeGS1(sourceCode);
            // When decoding leaves FullConvertedGS1 blank, it is filled from NormalizeGs1 applied
            // to the same source code.
            if (string.IsNullOrWhiteSpace(content.FullConvertedGS1))
            {
                content.FullConvertedGS1 = ShildConverter.BarCodes.NormalizeGs1(sourceCode);
            }

            return new List<GS1_Content>() { content };
        }
    }
}
