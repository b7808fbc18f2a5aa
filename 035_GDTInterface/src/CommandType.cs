namespace GDTInterface
{
    /// <summary>
    /// The record type (GDT field 8000) of a request file. The plug-ins name the records after
    /// their own programs' commands, so several names share one record type.
    /// </summary>
    public enum CommandType
    {
        /// <summary>
        /// 6301: the patient's master data, for the program to file.
        /// </summary>
        NewPatient = 6301,
        /// <summary>
        /// 6302: a request for a new examination of the patient.
        /// </summary>
        Create = 6302,
        /// <summary>
        /// 6303: a request to send back all the data of a recording already taken (a recorder
        /// worn since TestCollectionDateTime).
        /// </summary>
        ANFORDERUNGZURUECKUEBERTRAGUNGALLERDATENSAETZE = 6303,
        /// <summary>
        /// 6310: the patient's master data, sent on its own.
        /// </summary>
        SENDPATIENTSTAMMDATEN = 6310,
        /// <summary>
        /// 6311: a request to show the data of an earlier examination.
        /// </summary>
        REVIEW = 6311,

        Begin = Create, NEW_TEST = Create, PE = Create, Stop = Create,
        Continue = ANFORDERUNGZURUECKUEBERTRAGUNGALLERDATENSAETZE, Start = ANFORDERUNGZURUECKUEBERTRAGUNGALLERDATENSAETZE,
    }
}
