/*
 * Checks that two COM components can be created and turns the outcome into a pass or fail
 * response. VerifyBrokerAgentIcaCOMRegistration tries each component in turn and records a failure
 * in that component's direction flag. It then reads both flags to build a ComRegistrationResult
 * whose message names every direction that failed.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.DeliveryAgentTests
{
    public class ComRegistrationCheck
    {
        Result m_TestResult;
        string m_TestResultMessage;
        /// <summary>
        /// Both direction flags start true in the constructor, and each check can only set its own
        /// flag to false.
        /// </summary>
        bool m_StackToAgentCOMInterface;
        bool m_AgentToStackCOMInterface;

        public ComRegistrationCheck()
        {
            m_StackToAgentCOMInterface = true;
            m_AgentToStackCOMInterface = true;
        }
        public ITestResponse VerifyBrokerAgentIcaCOMRegistration()
        {
            // Any exception from the CLSID lookup, the instance creation or the cast to
            // StackControl counts as this direction not being registered. The created object is
            // not used after that.
            try
            {
                #region
                // Creates the StackControlService COM object
                var type = Marshal.GetTypeFromCLSID(new Guid("05A0A115-392E-431E-A64B-59F268B7AE49"));
                var controlService = (Obrotro.StackControlService.StackControl)Activator.CreateInstance(type);
                #endregion
            }
            catch (Exception)
            {
                m_AgentToStackCOMInterface = false;
            }
            finally
            {
                #region
                // Creates the StackControlCallback COM object and notifies it of a connect event
                try
                {
                    // This runs in finally, so the second component is tried whether or not the
                    // first failed, and the result can report both directions. Besides creating
                    // the object, it calls NotifyConnectEvent with the ICA protocol type, so
                    // running the check has that effect on the callback component.
                    var type = Marshal.GetTypeFromCLSID(new Guid("122CEBD5-E7B5-468E-9D3E-08DFC2C2818C"));
                    var brokerAgentCallback = (Obrotro.StackControlCallback.StackControlCallback)Activator.CreateInstance(type);
                    brokerAgentCallback.NotifyConnectEvent
                        (Obrotro.StackControlCallback.PROTOCOL_TYPE.PROTOCOL_TYPE_ICA);
                }
                catch (Exception)
                {
                    m_StackToAgentCOMInterface = false;
                }
                #endregion
            }
            // Pass needs both flags to be set and gives two messages: the first is passed to the
            // constructor and the second is added through AddToMessageList.
            if (m_StackToAgentCOMInterface && m_AgentToStackCOMInterface)
            {
                m_TestResult = Result.Pass;
                m_TestResultMessage = Strings.COMRegistrationCheck_Pass1;

                var returnedValue = new ComRegistrationResult(m_TestResult, m_TestResultMessage);
                returnedValue.AddToMessageList(Strings.COMRegistrationCheck_Pass2);
                return returnedValue;
            }
            // On failure, the message is the generic fail text followed by one space-separated
            // reason per failed direction. When both fail, it reads fail text, space,
            // agent-to-stack text, space, stack-to-agent text, in that order.
            m_TestResult = Result.Fail;
            m_TestResultMessage = Strings.COMRegistrationCheck_Fail ;
            if (!m_AgentToStackCOMInterface)
            {
                m_TestResultMessage += " ";
                m_TestResultMessage += Strings.COMRegistrationCheck_AgentToStackCOMNotRegistered;
            }
            if (!m_StackToAgentCOMInterface)
            {
                m_TestResultMessage += " ";
                m_TestResultMessage += Strings.COMRegistrationCheck_StackToAgentCOMNotRegistered;
            }
            return new ComRegistrationResult(m_TestResult, m_TestResultMessage);
        }
    }
}
