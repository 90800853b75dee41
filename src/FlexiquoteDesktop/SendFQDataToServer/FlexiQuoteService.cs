using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using SendDailyFQData;

namespace SendDailyFQData
{    
    /// <summary>
    /// AutoDual exposes the class and Send to COM callers; any failure inside, including thrown
    /// exceptions, comes back to them as false.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]                
    public class FlexiQuoteService
    {        
        public bool Send(string companyName,string expiryDate,string FQVersion,bool bAcct)
        {
            try
            {                
                SendDataToServer senddata = new SendDataToServer();                                
                if (senddata.SendData(companyName,expiryDate,FQVersion,bAcct)) return true; else return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
