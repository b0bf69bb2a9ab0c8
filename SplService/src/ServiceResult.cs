/*
 * Carries a success flag and, on failure, a message. The two static factories are the usual way to
 * build one.
 */
using System;

namespace SplService
{
    public class ServiceResult
    {
        private bool isSuccess;

        public bool IsSuccess
        {
            get { return isSuccess; }
            set { isSuccess = value; }
        }
        private string message;

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        public static ServiceResult QuestSuccess()
        {
            return new ServiceResult { isSuccess = true };
        }

        /// <summary>
        /// Message is left null on success results, so read it only when IsSuccess is false.
        /// </summary>
        public static ServiceResult OnFailse(String errMess)
        {
            return new ServiceResult { isSuccess = false, message = errMess };
        }
    }
}
