namespace IXVEVO.SigCheck
{
    using IXVEVO.PowerData;
    using System.IO;
    using System.Diagnostics;
    using System.Threading;
    using System.Security.Cryptography;
    using System.Collections.Generic;
    using System.Collections.Specialized;

    public static class SignatureValidator
    {
        public const int iSignatureCheckMaxRetries = 5;
        public const string CYNOTRO_DEFAULT_CRYPTO_CONTAINER = "HPPowerData";
        private static string m_sType = null;
        private static string SignatureValidatorType
        {
            get
            {
                if (m_sType == null)
                {
                    m_sType = typeof(SignatureValidator).ToString();
                }
                return m_sType;
            }
        }

        #region Log functions
        // log a message using the logger if it is not NULL.
        private static void LogTraceInMessage(PowerLogger logger, string sIdentity, string sSubIdentity, string sMessage)
        {
            if (logger != null)
            {
                logger.FormatTraceInMessage(sIdentity, sSubIdentity, sMessage);
            }
        }

        // log a message using the logger if it is not NULL.
        private static void LogTraceOutMessage(PowerLogger logger, string sIdentity, string sSubIdentity, string sMessage)
        {
            if (logger != null)
            {
                logger.FormatTraceOutMessage(sIdentity, sSubIdentity, sMessage);
            }
        }

        // log a message using the logger if it is not NULL.
        private static void LogInformationMessage(PowerLogger logger, string sIdentity, string sSubIdentity, string sMessage)
        {
            if (logger != null)
            {
                logger.FormatInformationMessage(sIdentity, sSubIdentity, sMessage);
            }
        }

        // log a message using the logger if it is not NULL.
        private static void LogWarningMessage(PowerLogger logger, string sIdentity, string sSubIdentity, string sMessage)
        {
            if (logger != null)
            {
                logger.FormatWarningMessage(sIdentity, sSubIdentity, sMessage);
            }
        }

        // log a message using the logger if it is not NULL.
        private static void LogErrorMessage(PowerLogger logger, string sIdentity, string sSubIdentity, string sMessage)
        {
            if (logger != null)
            {
                logger.FormatErrorMessage(sIdentity, sSubIdentity, sMessage);
            }
        }

        // log a message using the logger if it is not NULL.
        private static void LogCriticalMessage(PowerLogger logger, string sIdentity, string sSubIdentity, string sMessage)
        {
            if (logger != null)
            {
                logger.FormatCriticalMessage(sIdentity, sSubIdentity, sMessage);
            }
        }
        #endregion Log functions

        // cached results of prior signature checks, keyed by GetCacheKey
        private static volatile Dictionary<string, bool> m_dictValidSignatures = null;

        // maintain a dictionary of strings to help synchronize the check of the signature of the roots file
        private static volatile StringDictionary m_dictSynchRoots = null;

        // why a byte array list versus byte[][]? Just find it easier to use list operations instead of "copy" ops...
        private static List<byte[]> m_lstKeys = null;

        // guards the creation and use of the keys and the dictionaries above
        private static readonly object m_oSynch = new object();

        // load the known keys
        private static void LoadKeys()
        {
            Thread.BeginCriticalRegion();
            lock (m_oSynch)
            {
                if (m_lstKeys == null)
                {
                    m_lstKeys = new List<byte[]>();
                    if (m_lstKeys != null)
                    {
                        m_lstKeys.Add(m_abyNewKey);
                        m_lstKeys.Add(m_abyOldKey);
                    }
                }
            }
            Thread.EndCriticalRegion();
        }

        // a prior check holds only for the same files, unchanged since it was made
        private static string GetCacheKey(string strPlugInFile, string strSignatureFile)
        {
            return strPlugInFile + "|" + File.GetLastWriteTimeUtc(strPlugInFile).Ticks.ToString()
                + "|" + File.GetLastWriteTimeUtc(strSignatureFile).Ticks.ToString();
        }

        // The public key for signature checks
        private static byte[] m_abyNewKey = new byte[] { 0 /* PUBLIC_KEY_BLOB_PLACEHOLDER */ };

        // The public key for verification of older signatures
        private static byte[] m_abyOldKey = new byte[] { 0 /* OLD_PUBLIC_KEY_BLOB_PLACEHOLDER */ };

        public static bool IsValidSignature(string strPlugInFile, string strSignatureFile)
        {
            // construct a logger instance for use in this method only
            PowerLogger logger = new PowerLogger();
            LogTraceInMessage(logger, SignatureValidatorType, "IsValidSignature", "Entered");

            // record who we were told
            LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature", "File: " + strPlugInFile);
            LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature", "HPSIGN file: " + strSignatureFile);

            // load all of the known keys
            LoadKeys();

            // do the validation here...
            bool bResult = true;
            bool bFound = false;
            string sCacheKey = GetCacheKey(strPlugInFile, strSignatureFile);

            // try to get the result from a dictionary, just in case...
            lock (m_oSynch)
            {
                if (m_dictValidSignatures == null)
                {
                    m_dictValidSignatures = new Dictionary<string, bool>();
                    LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature",
                        "Got a new signature dictionary");
                }

                // verify the object
                if (m_dictValidSignatures != null)
                {
                    if (m_dictValidSignatures.TryGetValue(sCacheKey, out bFound))
                    {
                        // we did, set the result and flag...
                        bResult = false;
                        LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature",
                            "Successfully retrieved a prior check: " + bFound.ToString());
                    }
                    else
                    {
                        bResult = true;
                        LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature",
                            "Failed to retrieve a prior check");
                    }
                }
                else
                {
                    bResult = true;
                    bFound = false;
                }
            }

            if (bResult)
            {
                // Use a container name that uses the process name if we can
                string sContainerName = strPlugInFile + CYNOTRO_DEFAULT_CRYPTO_CONTAINER;
                try
                {
                    // get the current executing process
                    Process proCurrent = Process.GetCurrentProcess();
                    if (proCurrent != null)
                    {
                        // attempt to make the container name unique
                        sContainerName = proCurrent.ProcessName + "_" + sContainerName;
                    }
                }
                catch { }

                LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature",
                    "Container name: " + sContainerName);

                // use a process specific container
                lock (m_oSynch)
                {
                    if (m_dictSynchRoots == null)
                    {
                        m_dictSynchRoots = new StringDictionary();
                    }

                    if (m_dictSynchRoots != null && !m_dictSynchRoots.ContainsKey(sContainerName))
                    {
                        m_dictSynchRoots.Add(sContainerName, strPlugInFile);
                    }
                }

                // now go by the container name...
                bool bLocked = false;
                if (m_dictSynchRoots != null)
                {
                    if (m_dictSynchRoots.ContainsKey(sContainerName))
                    {
                        LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature",
                            "Synchronization roots dictionary contains the proper key");

                        lock (m_dictSynchRoots[sContainerName])
                        {
                            try
                            {
                                bFound = CheckSignature(strPlugInFile, strSignatureFile,
                                    sContainerName, sCacheKey, logger);
                            }
                            catch
                            {
                                bFound = false;
                            }
                            bLocked = true;
                        }
                    }
                    else
                    {
                        bLocked = false;
                        LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature",
                            "Synchronization roots dictionary does NOT contain the proper key");
                    }
                }
                else
                {
                    bLocked = false;
                    LogInformationMessage(logger, SignatureValidatorType, "IsValidSignature",
                        "Synchronization roots dictionary is NULL");
                }

                if (!bLocked)
                {
                    bFound = CheckSignature(strPlugInFile, strSignatureFile, sContainerName, sCacheKey, logger);
                }
            }

            LogTraceOutMessage(logger, SignatureValidatorType, "IsValidSignature", "Exited, result: " +
                bFound.ToString());
            return bFound;
        }

        /// <summary>
        /// this method does the hard work of validating the signature.
        /// </summary>
        private static bool CheckSignature(string strPlugInFile, string strSignatureFile, string sContainerName, string sCacheKey, PowerLogger logger)
        {
            LogTraceInMessage(logger, SignatureValidatorType, "CheckSignature", "Entered");

            // record who we were told
            LogInformationMessage(logger, SignatureValidatorType, "CheckSignature", "File: " + strPlugInFile);
            LogInformationMessage(logger, SignatureValidatorType, "CheckSignature", "HPSIGN file: " + strSignatureFile);
            LogInformationMessage(logger, SignatureValidatorType, "CheckSignature", "Container name: " + sContainerName);

            bool bResult = false;

            // need these
            byte[] byReadFilesData = null;
            byte[] abyUsersFile = null;

            // config provider to use a key container name
            // The RSACryptoServiceProvider is used for signing & verifying hashes
            // we store the key in a process specific container...
            CspParameters cspParams = new CspParameters();
            LogInformationMessage(logger, SignatureValidatorType, "CheckSignature", 
                "Instantiated CspParameters object");
            cspParams.KeyContainerName = sContainerName;
            // turn on the flag to prevent a prompt dialog
            cspParams.Flags = CspProviderFlags.NoPrompt;

            // check retry limit
            int iRetryCount = 0;
            bool bReadFile = false;

            do
            {
                try
                {
                    byReadFilesData = File.ReadAllBytes(strPlugInFile);
                    bReadFile = true;
                    LogInformationMessage(logger, SignatureValidatorType, "CheckSignature", 
                        "Successfully read file, " + strPlugInFile);
                }
                catch (System.Exception e)
                {
                    // something bad
                    System.Threading.Thread.Sleep(300);
                    iRetryCount++;
                    bReadFile = false;
                    LogWarningMessage(logger, SignatureValidatorType, "CheckSignature", 
                        "Failed to read file, " + strPlugInFile + ", exception: " + CynotroException.GetMessages(e));
                    continue;
                }
                break;
            }
            while (!bReadFile && (iRetryCount < iSignatureCheckMaxRetries));

            // check retry limit
            iRetryCount = 0;
            bool bReadSignatureFile = false;

            do
            {
                try
                {
                    abyUsersFile = File.ReadAllBytes(strSignatureFile);
                    bReadSignatureFile = true;
                    LogInformationMessage(logger, SignatureValidatorType, "CheckSignature",
                        "Successfully read file, " + strSignatureFile);
                }
                catch (System.Exception e)
                {
                    // something bad
                    System.Threading.Thread.Sleep(300);
                    iRetryCount++;
                    bReadSignatureFile = false;
                    LogWarningMessage(logger, SignatureValidatorType, "CheckSignature",
                        "Failed to read file, " + strSignatureFile + ", exception: " + CynotroException.GetMessages(e));
                    continue;
                }
                break;
            }
            while (!bReadSignatureFile && (iRetryCount < iSignatureCheckMaxRetries));

            if (bReadFile && (bReadSignatureFile != false))
            {
                // reverse the signature bytes
                System.Array.Reverse(abyUsersFile);
                LogInformationMessage(logger, SignatureValidatorType, "CheckSignature",
                    "Reversed input bytes");

                // create the objects
                RSACryptoServiceProvider rsaCSP =
                    new RSACryptoServiceProvider(cspParams);
                LogInformationMessage(logger, SignatureValidatorType, "CheckSignature", 
                    "Successfully instantiated an RSACryptoServiceProvider object");
                HashAlgorithm hashVal = new SHA1CryptoServiceProvider();
                LogInformationMessage(logger, SignatureValidatorType, "CheckSignature", 
                    "Successfully instantiated a SHA1CryptoServiceProvider object");

                // cleanup after ourself!
                if (rsaCSP != null)
                {
                    try
                    {
                        rsaCSP.PersistKeyInCsp = false;
                        rsaCSP.Clear();
                        rsaCSP = null;
                    }
                    catch (System.Exception e)
                    {
                        // tried to clear an empty key
                        rsaCSP = null;
                        LogWarningMessage(logger, SignatureValidatorType, "CheckSignature",
                            "Error clearing out the RSACryptoServiceProvider, exception: " + CynotroException.GetMessages(e));
                    }

                    rsaCSP = new RSACryptoServiceProvider(cspParams);
                    LogInformationMessage(logger, SignatureValidatorType, "CheckSignature",
                        "Successfully instantiated another RSACryptoServiceProvider object");
                }

                if (rsaCSP != null)
                {
                    if (hashVal != null)
                    {
                        // work through the provided signatures until one matches
                        // otherwise, continue on with false
                        foreach (byte[] abyKey in m_lstKeys)
                        {
                            // do not persist this because we've clear out the container!
                            rsaCSP.PersistKeyInCsp = false;
                            // set the container...
                            rsaCSP.ImportCspBlob(abyKey);

                            // check for a match
                            bResult = rsaCSP.VerifyData(byReadFilesData, hashVal, abyUsersFile);
                            LogInformationMessage(logger, SignatureValidatorType, "CheckSignature",
                                "rsaCSP.VerifyData result: " + bResult.ToString());
                            if (bResult)
                            {
                                break;
                            }
                        }

                        // save this off, if we can.
                        if (m_dictValidSignatures != null)
                        {
                            try
                            {
                                // put it in
                                lock (m_oSynch)
                                {
                                    m_dictValidSignatures[sCacheKey] = bResult;
                                }
                                LogInformationMessage(logger, SignatureValidatorType, "CheckSignature",
                                    "Stored signature result in the dictionary for " + strPlugInFile);
                            }
                            catch (System.Exception e)
                            {
                                LogWarningMessage(logger, SignatureValidatorType, "CheckSignature",
                                    "Error storing signature result in the dictionary for " + strPlugInFile + ". Exception: " + CynotroException.GetMessages(e));
                            }
                        }

                        hashVal.Clear();
                    }
                    else
                    {
                        bResult = false;
                        LogWarningMessage(logger, SignatureValidatorType, "CheckSignature",
                            "Null RSACryptoServiceProvider, result: " + bResult.ToString());
                    }

                    // Clear the RSA key container, deleting generated keys.
                    rsaCSP.PersistKeyInCsp = false;
                    rsaCSP.Clear();
                    rsaCSP = null;
                }
                else
                {
                    bResult = false;
                    LogWarningMessage(logger, SignatureValidatorType, "CheckSignature",
                        "Null RSACryptoServiceProvider, result: " + bResult.ToString());
                }

                if (hashVal != null)
                {
                    hashVal.Clear();
                    hashVal = null;
                }
                if (rsaCSP != null)
                {
                    rsaCSP.PersistKeyInCsp = true;
                    rsaCSP.Clear();
                    rsaCSP = null;
                }
            }
            else
            {
                bResult = false;
                LogWarningMessage(logger, SignatureValidatorType, "CheckSignature", 
                    "Failed to read input data, result: " + bResult.ToString() + ". bReadFile: " + bReadFile.ToString() + ". bReadSignatureFile: " + bReadSignatureFile.ToString());
            }

            LogTraceOutMessage(logger, SignatureValidatorType, "CheckSignature", 
                "Exited, result: " + bResult.ToString());

            return bResult;
        }
    }
}
