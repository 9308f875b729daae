namespace DORLERO
{
    // Field data types that AGPVars.GetFieldType gives for an ADO type
    public enum EW_DATATYPE
    {
        NUMBER,
        DATE,
        TIME,
        STRING,
        BOOLEAN,
        BLOB,
        OTHER
    }
}
