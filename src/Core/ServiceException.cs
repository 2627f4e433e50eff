using System;

namespace Core
{
    /// <summary>
    /// Erreur métier renvoyée aux écrans : un code, un message, un code HTTP et des détails.
    /// </summary>
    public class ServiceException : Exception
    {
        private readonly string code;
        private readonly int httpStatus;

        public ServiceException(string code, string message, int httpStatus, DataBag details = null)
            : base(message)
        {
            this.code = code;
            this.httpStatus = httpStatus;
            this.Details = details;
        }

        public DataBag Details { get; }

        public string ErrorCode()
        {
            return this.code;
        }

        public int HttpStatus()
        {
            return this.httpStatus;
        }

        /// <summary>Erreur « requête invalide » (400) pour un champ, comme la lève <see cref="FieldReader"/>.</summary>
        public static ServiceException CreateForField(string champ)
        {
            return FieldReader.FromValues(new DataBag()).BuildRequest(champ);
        }
    }
}
