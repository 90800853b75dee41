/*
 * Collects usage counts from the local panel database and posts them, one JSON record per month,
 * to a remote panel API. SendData gets a token through getToken, checks it against a test
 * endpoint, then builds a list of ServerData records. If settings Property1 is empty it builds a
 * 13-month backfill of quote and purchase order counts; otherwise it builds one record of every
 * count for the current month. Each record is serialized with DataContractJsonSerializer and
 * posted with the bearer token. The shared ExternalSettings object supplies the auth key and
 * receives the last-run date and totals, which Save writes only after every post completes; any
 * exception makes SendData return false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Flexiquote.Database;
using System.Data.SqlClient;
using Flexiquote.ErrorLog;
using Flexiquote.ErrorLog.Logs;

namespace SendDailyFQData
{
    /// <summary>
    /// Payload for one month; the JSON serializer writes members in ascending Order, so the field
    /// order in the posted body follows these numbers rather than declaration order.
    /// </summary>
    [DataContract]
    class ServerData
    {
        [DataMember(Order = 1)]
        public string companyName { get; set; }
		[DataMember(Order = 2)]
        public string userAgent { get; set; }
		[DataMember(Order = 3)]
		public string year { get; set; }
		[DataMember(Order = 4)]
		public string month { get; set; }
        [DataMember(Order = 5)]
        public string quoteCount { get; set; }
		[DataMember(Order = 6)]
        public string poCount { get; set; }
		[DataMember(Order = 7)]
		public string miscQuoteCount { get; set; }
		[DataMember(Order = 8)]
		public string quickInvoiceCount { get; set; }
		[DataMember(Order = 9)]
		public string receiptEntryCount { get; set; }
		[DataMember(Order = 10)]
		public string sundryCreditorCount { get; set; }
		[DataMember(Order = 11)]
        public string payrollCount { get; set; }
        [DataMember(Order = 14)]
        public bool hasAccounting { get; set; }
		[DataMember(Order = 15)]
		public string expiryDate { get; set; }
    }
    /// <summary>
    /// Performs the whole fetch-and-post cycle; callers only need SendData, which calls getToken
    /// itself.
    /// </summary>
    public class SendDataToServer
    {        
        Logger logger = new Logger();
        /// <summary>
        /// Shared between getToken and SendData: Username is the auth key sent for a token, and
        /// SendData sets Property1 to the run date, Property2 to the quote total and Property3 to
        /// the PO total.
        /// </summary>
        ExternalSettings getkey = new ExternalSettings(ExternalSettings.ExternalSettingType.FQLastDatatoPanel);
        /// <summary>
        /// Returns the raw response body as the token, or the sentinel "unauthorized" on any
        /// exception, which SendData checks before doing anything else.
        /// </summary>
        private string getToken()
        {
            try
            {
                // Logger location is set here as well as in SendData because either method may be
                // the first to log.
                logger.FileLocation = Directory.GetCurrentDirectory();
                logger.FileName = "SendFqDataToServer.log";
                logger.RecordMessage("Getting Token From Server: " + DateTime.Today.ToString(),Log.MessageType.Normal);
                string key = getkey.Username;
                string url = string.Format("{0}/AuditTrailApi/v1/auth/paneltoken?authToken={1}",FlexiquoteConnection.PanelUrl,key);            
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.ContentType = "application/json";
                req.Method = "GET";
                // GetResponse throws a WebException for error status codes, so a rejected key
                // lands in the catch and yields the sentinel.
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                Console.WriteLine(res.StatusCode.ToString());            
                Stream stream = res.GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                string responseFromServer = reader.ReadToEnd();                  
                logger.RecordMessage("Got Token from server ",Log.MessageType.Normal);
                return responseFromServer;
            }
            catch (Exception ex)
            {
                logger.RecordMessage("Error when getting Token from server: " + ex.Message,Log.MessageType.Error);
                return "unauthorized";
            }
        }
        /// <summary>
        /// Returns true only when the token is accepted, every record is posted and the settings
        /// are saved; every failure path is logged and returns false rather than throwing.
        /// </summary>
        public bool SendData(string companyName,string expiryDate,string FQVersion,bool bAcct)
        {
            try
            {
                logger.FileLocation = Directory.GetCurrentDirectory();
                logger.FileName = "SendFqDataToServer.log";
                List<ServerData> ListOfData = new List<ServerData>();
                ServerData data = null;
                // ParseExact throws if expiryDate does not match the pattern, and the outer catch
                // turns that into false before any network call.
                DateTime dtExpiryDate = DateTime.ParseExact(expiryDate, "dd/mm/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                String expDate = dtExpiryDate.ToString("yyyy-mm-dd");
                string token = getToken();
                string url = "";
                int total = 0;
                int totalPo = 0;

                var now = DateTimeOffset.Now;
                // Builds 13 keys in "MM/yyyy" form, for the current month back to the same month a
                // year earlier (i = 0 to 12).
                var last12m = Enumerable.Range(0,13).Select(i => now.AddMonths(-i).ToString("MM/yyyy")).ToList();            
                // Reversed so the oldest month is first; in the backfill path a key's index equals
                // the index of its record in ListOfData.
                last12m.Reverse();

                if (token != "unauthorized")
                {
                    logger.RecordMessage("Sending FlexiQuote To Server: " + DateTime.Today.ToString(),Log.MessageType.Normal);
                    // Strips double quotes so a body returned as a JSON string literal becomes the
                    // bare token used in the Authorization header.
                    token = token.Replace("\"", "");
                    url = string.Format("{0}/AuditTrailApi/v1/panel/testjwt",FlexiquoteConnection.PanelUrl);
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    req.Headers.Add("Authorization", "Bearer " + token);
                    req.ContentType = "application/json";
                    // The test call's body is not used; its purpose is that GetResponse throws on
                    // an error status, so a token the server rejects stops the run in the catch
                    // before any database work.
                    HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                    Console.WriteLine(res.StatusCode.ToString());
                    Stream stream = res.GetResponseStream();
                    StreamReader reader = new StreamReader(stream);
                    string responseFromServer = reader.ReadToEnd();

                    FlexiquoteConnection SqlCon = new FlexiquoteConnection();
                    SqlCommand cmd = SqlCon.PanelSQLConnection.CreateCommand();   
                    SqlCommand cmdPO = SqlCon.PanelSQLConnection.CreateCommand();
                    // An empty Property1 marks that no backfill has been recorded yet; once a run
                    // saves a date there, later runs take the single-month branch.
                    if (getkey.Property1 == string.Empty)
                    {
                        // Seeds one zeroed record per key; year and month are cut from "MM/yyyy"
                        // (e.g. "03/" followed by the year gives month "03" and the year after
                        // position 3).
                        foreach (string monthYear in last12m)
                        {
                            data = new ServerData()
                            {
                                companyName = companyName,
                                userAgent = "FlexiQuote/"+FQVersion,
                                year = monthYear.Substring(3),
                                month = monthYear.Substring(0,2),
                                quoteCount = "0",
                                poCount = "0",
                                miscQuoteCount = "0",
                                quickInvoiceCount = "0",
                                receiptEntryCount = "0",
                                sundryCreditorCount = "0",
                                payrollCount = "0",
                                hasAccounting = bAcct,
                                expiryDate = expDate
                            };
                            ListOfData.Add(data);
                        }
                        //Quote
                        cmd.CommandType = System.Data.CommandType.Text;
                        // The inner DATEADD moves GETDATE() back to the first day of the current
                        // month, keeping the time of day, and the outer one goes 12 months further
                        // back. Rows therefore cover the same 13 months as last12m, grouped and
                        // ordered by year then month.
                        cmd.CommandText = "SELECT YEAR(qtndate) [Year], MONTH(qtndate) [Month], COUNT(1) [qtnno] FROM quote1 where subquote = '0' and qtndate >= DATEADD(MONTH,-12,(DateAdd(DAY,-Day(GetDate())+1,GetDate()))) GROUP BY YEAR(qtndate), MONTH(qtndate), DATENAME(MONTH, qtndate) ORDER BY 1,2";
                        SqlDataReader dr = cmd.ExecuteReader();
                        int monthIndex = 0;
                        string monthKey = "";
                        int totalList = 0;
                        while (dr.Read())
                        {
                            // SQL MONTH returns an unpadded number, so single-digit months get a
                            // leading zero to match the "MM" keys (month 3 becomes "03/" plus the
                            // year).
                            if (dr[1].ToString().Length == 1)
                            {
                                monthKey = "0"+dr[1]+"/"+dr[0];
                            }
                            else
                                monthKey = dr[1] + "/" + dr[0];
                            // IndexOf gives -1 for a month outside last12m, and indexing
                            // ListOfData with -1 throws, which the outer catch reports as a failed
                            // send.
                            monthIndex = last12m.IndexOf(monthKey);
                            ListOfData[monthIndex].quoteCount = dr[2].ToString();
                            totalList++;
                            // Convert.ToInt16 throws OverflowException for a monthly count above
                            // 32767, which also ends the run through the catch.
                            total += Convert.ToInt16(dr[2]);
                        }
                        // Property2 receives the sum of quotes over all 13 months.
                        getkey.Property2 = total.ToString();

                        //PO
                        cmdPO.CommandType = System.Data.CommandType.Text;
                        // Same window and month-key matching as the quote query, applied to
                        // purchase orders.
                        cmdPO.CommandText = "SELECT YEAR(podate) [Year], MONTH(podate) [Month], COUNT(1) pono FROM order1 where podate >= DATEADD(MONTH,-12,(DateAdd(DAY,-Day(GetDate())+1,GetDate()))) GROUP BY YEAR(podate), MONTH(podate), DATENAME(MONTH, podate) ORDER BY 1,2";
                        SqlDataReader drPO = cmdPO.ExecuteReader();
                        List<string> listOf = new List<string>();
                        int monthIndexPO = 0;
                        string monthKeyPO = "";
                        int totalListPO = 0;
                        while (drPO.Read())
                        {
                            if (drPO[1].ToString().Length == 1)
                            {
                                monthKeyPO = "0" + drPO[1] + "/" + drPO[0];
                            }
                            else
                                monthKeyPO = drPO[1] + "/" + drPO[0];
                            monthIndexPO = last12m.IndexOf(monthKeyPO);
                            ListOfData[monthIndexPO].poCount = drPO[2].ToString();
                            totalListPO++;
                            totalPo += Convert.ToInt16(drPO[2]);
                        }
                        // Property3 gets the 13-month PO total, and Property1 gets today's date so
                        // the next run skips the backfill.
                        getkey.Property3 = totalPo.ToString();
                        getkey.Property1 = DateTime.Today.ToString("dd/MM/yyyy");
                    }
                    else
                    {                                      
                        cmd.CommandType = System.Data.CommandType.Text;
                        // Counting without GROUP BY returns exactly one row. Columns in order are
                        // quotes, POs, misc quotes, quick invoices, payroll, receipt entries and
                        // sundry creditors, each counted from the first day of the current month
                        // (the DATEDIFF/DATEADD pair on a fixed base date truncates to the month
                        // start).
                        cmd.CommandText = "select count(qtnno) as totalQuotes, (select count(pono) as totalPO from order1 where podate >= DATEADD(MONTH, DATEDIFF(MONTH, '19000101', GETDATE()), '19000101')) totalPO, (select count(qtnno) as totalMiscQuote from miscquote where qtndate >= DATEADD(MONTH, DATEDIFF(MONTH, '19000101', GETDATE()), '19000101')) totalMiscQuote, (select count(invno) as totalQuickInv from debtor where invtype = 'Q' and invdate >= DATEADD(MONTH, DATEDIFF(MONTH, '19000101', GETDATE()), '19000101')) totalQuickInv,(select count(uid) as totalPayroll from payroll where tran_date >= DATEADD(MONTH, DATEDIFF(MONTH, '19000101', GETDATE()), '19000101')) totalPayroll,(select (SELECT count(DEBTOR.INVNO) FROM DEBTOR INNER JOIN CUSTOMER ON DEBTOR.CUST_ID = CUSTOMER.CUST_ID where DEBTOR.invdate >= DATEADD(MONTH, DATEDIFF(MONTH, '19000101', GETDATE()), '19000101')) + (SELECT count(DEBTOR.INVNO) FROM DEBTOR INNER JOIN INSURER ON DEBTOR.INSURER_ID = INSURER.INSURER_ID where DEBTOR.invdate >= DATEADD(MONTH, DATEDIFF(MONTH, '19000101', GETDATE()), '19000101')) as totalRE) as totalRE,(select count(invno) as totalSC from creditor where invdate >= DATEADD(MONTH, DATEDIFF(MONTH, '19000101', GETDATE()), '19000101') and pono is null AND NOT invno LIKE 'ADV%' AND NOT invno LIKE 'CRN%' and factored <> 1 AND (remarks is null OR remarks like '' OR not remarks like 'Dealer Credit Transaction%')) as totaSC from quote1 where subquote = '0' and qtndate >= DATEADD(MONTH, DATEDIFF(MONTH, '19000101', GETDATE()), '19000101') ";                        
                        // Set before the query runs, but it is only written out by Save at the
                        // end, so a failure after this point does not record the date.
                        getkey.Property1 = DateTime.Today.ToString("dd/MM/yyyy");
                        SqlDataReader dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            data = new ServerData()
                            {
                                companyName = companyName,
                                userAgent = "FlexiQuote/"+FQVersion,
                                year = DateTime.Now.Year.ToString(),
                                month = DateTime.Now.Month.ToString(),
                                quoteCount = dr[0].ToString(),
                                poCount = dr[1].ToString(),
                                miscQuoteCount = dr[2].ToString(),
                                quickInvoiceCount = dr[3].ToString(),
                                receiptEntryCount = dr[5].ToString(),
                                sundryCreditorCount = dr[6].ToString(),
                                payrollCount = dr[4].ToString(),
                                hasAccounting = bAcct,
                                expiryDate = expDate
                            };
                            ListOfData.Add(data);
                            // Assigned, not added, because the query yields a single row; the
                            // Int16 conversion throws on counts above 32767.
                            total = Convert.ToInt16(dr[0]);
                            totalPo = Convert.ToInt16(dr[1]);

                        }
                        getkey.Property2 = total.ToString();
                        getkey.Property3 = totalPo.ToString();
                    }

                    // One POST per record: 13 requests after a backfill, one in the single-month
                    // path.
                    foreach (ServerData serverdata in ListOfData)
                    {
                        MemoryStream mStream = new MemoryStream();
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ServerData));
                        if (serverdata != null)
                        {
                            serializer.WriteObject(mStream, serverdata);
                        }
                        else
                        {
                            logger.RecordMessage("Error when sending tata to Server No Data Found",Log.MessageType.Error);
                        }
                        mStream.Position = 0;
                        StreamReader jsonReader = new StreamReader(mStream);
                        // DataContractJsonSerializer escapes "/" as "\/", so removing backslashes
                        // turns "FlexiQuote\/x" back into "FlexiQuote/x"; this also drops any
                        // other backslash in the values.
                        string msg = jsonReader.ReadToEnd().Replace("\\","");
                        byte[] bufferOuput = Encoding.UTF8.GetBytes(msg);
                        url = string.Format("{0}/AuditTrailApi/v1/panel/paneldata",FlexiquoteConnection.PanelUrl);
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        request.Method = "POST";
                        request.ContentType = "application/json";
                        // ContentLength is the UTF-8 byte count, not the character count, so it
                        // matches what is written to the request stream.
                        request.ContentLength = bufferOuput.Length;
                        request.Headers.Add("Authorization", "Bearer " + token);
                        Stream newStream = request.GetRequestStream();
                        newStream.Write(bufferOuput, 0, bufferOuput.Length);
                        newStream.Close();
                        // A non-success status throws here, skipping the remaining records and the
                        // Save below.
                        HttpWebResponse responsePost = (HttpWebResponse)request.GetResponse();
                        Console.WriteLine(responsePost.StatusCode.ToString());
                        Stream streamPost = responsePost.GetResponseStream();
                        StreamReader readerPost = new StreamReader(streamPost);
                        string responseFromServerpost = readerPost.ReadToEnd();
                    }
                    logger.RecordMessage("FQ Data Sent Successfully on " + DateTime.Today.ToString(),Log.MessageType.Normal);
                    // Reached only after every POST has returned, so a partial run leaves the
                    // previously saved date and totals in place.
                    getkey.Save();
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                // Catches failures from parsing, HTTP calls, SQL and conversions alike, logging
                // only the message text.
                logger.RecordMessage("Error when sending tata to Server: " + ex.Message,Log.MessageType.Error);
                return false;
            }            
        }
    }    
}
