/*
 * Represents an outcome as success or an error message, and Result<T> adds a value. Success
 * without a value is one shared instance, while Error makes a new one each time. ToString returns
 * the message or "Success".
 */
using System;

namespace RALVEREL.DataStructs
{
    public class ResultValueOfErrorException :  Exception
    {
        public override string ToString()
        {
            return "Accessing value of error Result.\n" + base.ToString();
        }
    }

    public class ResultUser
    {
        private static readonly ResultUser _SUCCESS = new ResultUser(false, null);

        private bool is_error;
        private string error_msg;

        protected ResultUser(bool is_error, string error_msg)
        {
            this.is_error  = is_error;
            this.error_msg = error_msg;
        }

        public static ResultUser Success{
            get{ return _SUCCESS; }
        }

        public static ResultUser Error(string error_user){ 
            return new ResultUser(true, error_user);
        }

        public  bool isError
        {
            get { return is_error; }
        }

        public  string errorMessage
        {
            get { return error_msg; }
        }

        public override string ToString()
        {
            return isError ? error_msg : "Success";
        }
       

    }

    public class Result<T> : ResultUser
    {
        private T value_success;

        protected Result(bool is_error, string error_msg, T value_success):base(is_error, error_msg)
        {
            this.value_success = value_success;
        }

        public static Result<T> Success(T value_success)
        {
            return new Result<T>(false, null, value_success);
        }

        /// <summary>
        /// Throws on an error result rather than returning default(T), so check isError first.
        /// </summary>
        public T Value
        {
            get{ 
                if (isError)
                    throw new ResultValueOfErrorException();
                else
                    return value_success;
                }
        }
    }

}
