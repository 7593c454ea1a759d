using System;
using System.IO.Ports;
using System.Globalization;

namespace LV8540
{
    public class LV8540
    {
        private const int nStation = 0;
        private const int nWaitingTime = 1;

        private SerialPort RS232;
        private string strSpFct;
        private bool bInit;

        public LV8540()
        {
        }

        public bool Get_IsControlAvailable()
        {
            int nResultat = ReadValue(CompleteMsg("7B", ""));
            // A failed read returns -9999, so it yields false.
            return (nResultat == 2);
        }

        public double Get_InputPower()
        {
            // Code "72" reads whichever monitor item was last selected with "F3". strSpFct caches
            // that choice so the "F3" write is sent only when the item changes. It starts null, so
            // the first call always sends it.
            if (strSpFct != "0D")
            {
                strSpFct = "0D";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            // On failure this returns -99990, not -9999, because the sentinel is scaled too.
            return ReadValue(CompleteMsg("72", "")) * 10.0;
        }

        public int Get_InverterStatus()
        {
            return ReadValue(CompleteMsg("7A", ""));
        }

        public double Get_MotorLoadFactor()
        {
            if (strSpFct != "18")
            {
                strSpFct = "18";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            return ReadValue(CompleteMsg("72", "")) / 10.0;
        }

        public double Get_OLThermalRelayLoadFactor()
        {
            if (strSpFct != "0A")
            {
                strSpFct = "0A";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            return ReadValue(CompleteMsg("72", "")) / 10.0;
        }

        public double Get_OutputCurrent()
        {
            // A raw 1234 gives 12.34. A failure gives -99.99.
            return ReadValue(CompleteMsg("70", "")) / 100.0;
        }

        public double Get_OutputPeakCurrent()
        {
            if (strSpFct != "0B")
            {
                strSpFct = "0B";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            return ReadValue(CompleteMsg("72", "")) / 100.0;
        }

        public double Get_OutputPeakVoltage()
        {
            if (strSpFct != "0C")
            {
                strSpFct = "0C";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            return ReadValue(CompleteMsg("72", "")) / 10.0;
        }

        public double Get_OutputPower()
        {
            if (strSpFct != "0E")
            {
                strSpFct = "0E";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            return ReadValue(CompleteMsg("72", "")) * 10.0;
        }

        public double Get_OutputVoltage()
        {
            return ReadValue(CompleteMsg("71", "")) / 10.0;
        }

        public int Get_Speed()
        {
            return ReadValue(CompleteMsg("6F", ""));
        }

        public double Get_TorqueImperialActual()
        {
            if (strSpFct != "07")
            {
                strSpFct = "07";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            return ReadValue(CompleteMsg("72", "")) / 1000.0 * 8.984;
        }

        //return in N-M
        public double Get_TorqueMetricActual()
        {
            if (strSpFct != "07")
            {
                strSpFct = "07";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            // A raw value of 500 gives 500 / 1000 * 12.18 = 6.09 N·m.
            return ReadValue(CompleteMsg("72", "")) / 1000.0 * 12.18;
        }

        public double Get_RunningSpeed()
        {
            if (strSpFct != "06")
            {
                strSpFct = "06";
                WriteValue(CompleteMsg("F3", strSpFct));
            }
            return ReadValue(CompleteMsg("72", ""));
        }

        public bool Initialize(int nPort)
        {
            // If the port is already open, this returns true without reopening, whatever nPort is.
            if (!bInit)
            {
                try
                {
                    // The drive link uses 38400 baud, 8 data bits, even parity and 2 stop bits.
                    RS232 = new SerialPort("COM" + Convert.ToString(nPort), 38400, Parity.Even, 8, StopBits.Two);
                    RS232.Open();
                }
                catch(Exception)
                {
                    // bInit stays false, so a later call can try to open the port again.
                    return false;
                }
                bInit = true;
            }
            return true;
        }

        public void Close()
        {
            if (bInit)
            {
                RS232.Close();
                bInit = false;
            }
        }

        public int Set_Speed(double Speed_RPM)
        {
            // The cast truncates toward zero, so 1500.7 becomes 1500 = "05DC". Values above 0xFFFF
            // give more than four digits, and negative values give eight.
            string strHex = ((int)Speed_RPM).ToString("X");

            while (strHex.Length < 4)
            {
                strHex = "0" + strHex;
            }
            return WriteValue(CompleteMsg("ED", strHex));
        }

        public int Set_SpeedMode()
        {
            int nResultat;

            nResultat = WriteValue(CompleteMsg("FA", "00"));
            // "96" is the code the torque setters write. 0x0FA0 is raw 4000, which is 48.72 N·m by
            // the metric factor.
            nResultat = nResultat + WriteValue(CompleteMsg("96", "0FA0"));
            nResultat = nResultat + WriteValue(CompleteMsg("83", "0000"));

            // Each step returns 0 or -9999, so the sum is 0 only if every step succeeded. The
            // later steps still run after a failure.
            return nResultat;
        }

        public int Set_TorqueImperial(double Torque_Imp)
        {
            int nTorque = (int)(Torque_Imp * 1000.0 / 8.984);

            string strHex = nTorque.ToString("X");

            while (strHex.Length < 4)
            {
                strHex = "0" + strHex;
            }
            return WriteValue(CompleteMsg("96", strHex));
        }

        public int Set_TorqueMetric(double Torque_Nm)
        {
            // This is the inverse of the read scaling. 6.09 N·m gives (int)500 = "01F4". The cast
            // truncates toward zero, and a negative result formats as eight hex digits.
            int nTorque = (int)(Torque_Nm * 1000.0 / 12.18);

            string strHex = nTorque.ToString("X");

            while (strHex.Length < 4)
            {
                strHex = "0" + strHex;
            }
            return WriteValue(CompleteMsg("96", strHex));
        }

        public int Set_TorqueMode()
        {
            int nResultat;

            // The drive is stopped before the mode switch. The speed and torque setpoints are then
            // zeroed, so Start_Torque begins from zero.
            nResultat = Stop_TorqueMode();
            nResultat = nResultat + WriteValue(CompleteMsg("83", "0001"));
            nResultat = nResultat + WriteValue(CompleteMsg("82", "0000"));
            nResultat = nResultat + Set_Speed(0);
            nResultat = nResultat + Set_TorqueMetric(0);

            return nResultat;
        }

        public int Start_Speed_Forward()
        {
            return WriteValue(CompleteMsg("FA", "02"));
        }

        public int Start_Speed_Reverse()
        {
            return WriteValue(CompleteMsg("FA", "04"));
        }

        public int Start_Torque()
        {
            // This sends the same command as Start_Speed_Forward.
            return WriteValue(CompleteMsg("FA", "02"));
        }

        public int Stop_SpeedMode()
        {
            return WriteValue(CompleteMsg("FA", "00"));
        }

        public int Stop_TorqueMode()
        {
            return WriteValue(CompleteMsg("FA", "80"));
        }

        /*******************CompleteMsg()****************************
        * Description   : Adjust the request sentence, add ENQ et parameter ID before, 
        *                 and checksum and end signal after the request sentence
        * Input(s)      : strFunction: function Id command ( "71": output voltage ) ;
        *                 strValue: valueID e.g. "0000"
        * Output(s)     : strReturn - contient la trame modifiée
        * Constraint(s) : None
        ************************************************************/

        private string CompleteMsg(string strFunction, string strValue)
        {
            // The checksum is the sum of the character codes after ENQ, in uppercase hex, keeping
            // the last two digits. For "7A" with no value the summed text is "007A1":
            // 48+48+55+65+49 = 265 = 0x109, so the checksum is "09".
            int nResultat = 0;
            string strReturn;

            // Frame layout: ENQ, station "00", two-character function code, one wait-time digit,
            // then the value. CRLF follows the checksum.
            string strTrame = (char)(0x05) + string.Format("{0:00}", nStation) + strFunction + Convert.ToString(nWaitingTime) + strValue;     //ENQ au début

            //*******************Ajoute le checksum******************

            //calculate the checksum
            for (int i = 1; i < strTrame.Length; i++)
            {
                // convert character into ASCII value
                nResultat += strTrame[i];
            }

            //convert check value in hex 
            strReturn = nResultat.ToString("X");

            // only two last digital in `strReturn` is used 
            strReturn = strReturn.Substring(strReturn.Length - 2, 2);

            //Checksum + CR + LF à la fin
            strReturn = strTrame + strReturn + "\r\n";

            return strReturn;
        }

        /*******************ReadCommPort()****************************
        * Description   : Read data on comm port
        * Input(s)      : None
        * Output(s)     : strReturn: data received
        * Constraint(s) : None
        ************************************************************/

        private string ReadCommPort()
        {
            string strReturn = "";
            int iLoop = 0;

            strReturn += RS232.ReadExisting();  //ReadExisting

            // The bound counts ReadExisting calls, not elapsed time, since there is no sleep. An
            // empty string from here tells callers that nothing arrived.
            while ((strReturn.Length <= 0) && iLoop <= 50000)
            {
                strReturn += RS232.ReadExisting();
                iLoop++;
            }

            if (iLoop > 50000)
            {
                //error handling
                return "";
            }
            else
            {
                bool bCrReceived = false;
                // After the first characters arrive, this loop ends once a CR has been received,
                // or gives up with the same bound. Anything received after the CR stays in the
                // returned string.
                iLoop = 0;
                while (bCrReceived == false && iLoop <= 50000)          //Carriage return (CR) finishes the message)
                {
                    
                    for (int i = 0; i < strReturn.Length; i++)
                    {
                        if (strReturn[i] == '\r')
                            bCrReceived = true;
                    }
                    if (!bCrReceived)
                    {
                        strReturn += RS232.ReadExisting();
                        iLoop++;
                    }
                }
    
                if (!bCrReceived)
                {
                    //error handling: a reply without CR counts as no reply
                    return "";
                }
            }

            return strReturn;
        }

        /*******************ReadValue()****************************
        * Input(s)      : strMessage - message doit être lu
        * Output(s)     : nResultat - le resultat de lire le message
        * Constraint(s) : None
        ************************************************************/
        
        private int ReadValue(string strMessage)
        {
            string strReturn;
            int nResultat;
            int nChecksum = 0;
            int nRetryCounter = 0;

            while (true)
            {

                try
                {
                    RS232.Write(strMessage); // Envoi de la requete
                }
                catch (Exception)
                {
                    nResultat = -9999;
                    break;
                }
                strReturn = ReadCommPort();             // Lecture sur le robinet COM

                if (strReturn.Length == 0)
                {
                    nResultat = -9999;
                    break;
                }

                if (strReturn[0] == (char)(0X15))     // Le Controleur a renvoyé un NAK
                {
                    // NAK retries and checksum retries share one counter, so a request is sent at
                    // most 21 times in total.
                    if (nRetryCounter < 20)
                    {
                        nRetryCounter++;
                        continue;                     // Renvoi de la requete
                    }
                    else
                    {
                        nResultat = -9999;
                        break;
                    }
                }

                //******************** Les 4 opérations suivantes vérifient le checksum de la réponse ********************

                // Calcul du checksum a partir des caractères de la réponse
                nChecksum = 0;
                // The reply checksum covers the characters from index 1 up to, but not including,
                // the last four.
                for (int i = 1; i < strReturn.Length - 4; i++)
                {
                    nChecksum += strReturn[i];
                }

                // Récupération de la valeur en Hexa
                string strCheck = nChecksum.ToString("X");

                // Récupération des deux derniers caractères de la valeur en Hexa calculée précédemment
                strCheck = strCheck.Substring(strCheck.Length - 2, 2);

                // Récupération du checksum de la réponse
                string strReplyChecksum = strReturn.Substring(strReturn.Length - 3, 2);

                // The value is the hex text after the first three characters, without the last
                // four. int.Parse throws on non-hex text, and that exception is not caught here.
                if (strCheck == strReplyChecksum)      // Checksum de la réponse vérifiée 
                {
                    // Récupération de la valeur de la réponse
                    string strResult = strReturn.Substring(3, strReturn.Length - 7);

                    //Conversion de string en int en Hex .
                    nResultat = int.Parse(strResult, NumberStyles.HexNumber);
                    break;
                }

                if (nRetryCounter < 20)
                {
                    nRetryCounter++;
                    continue;                     // Renvoi de la requete
                }
                else
                {
                    nResultat = -9999;
                    break;
                }
            }
            // -9999 means a write failure, no reply, or retries used up. The scaling getters
            // multiply or divide it as well.
            return nResultat;
        }

        /*******************WriteValue()****************************
        * Description : renvoie de la communication de m_RS232
        * Valeurs de Retour: Valeur >= 0, pas d'erreurs pour l'appareil
        *                   Valeur = -9999, pour une erreur,
        *
        * Arguments : 
        *            strMessage - message à envoyer
        * Restrictions : N/A
        * Version: 1.00c
        * Modifié : Dec 10, 2010
        ************************************************************/

        private int WriteValue(string strMessage)
        {
            try{
            RS232.Write(strMessage);
            }
            catch(Exception){
                return (-9999);
            }
            string strReturn = ReadCommPort();
            if (strReturn.Length == 0)
                return (-9999);

            // A NAK gets exactly one resend. A second NAK or an empty reply gives -9999.
            if (strReturn[0] == (char)0x15)  // Le Controleur a renvoyé un NAK
            {
                try{

                RS232.Write(strMessage);    // Renvoi de la requete
                }
                catch(Exception){
                   return (-9999);
                }
                strReturn = ReadCommPort();
                if(strReturn.Length == 0 || strReturn[0]== (char)0X15)
                 return (-9999);
            }
            // Any non-empty reply that does not start with NAK counts as success. Its checksum and
            // content are not checked.
            return 0;
        }
    }
}
