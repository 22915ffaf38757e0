/*
 * Plain holder pairing an id and code string with a GS1_Content, left null by the constructor.
 */
namespace Common
{
    public class DMatrixClass
    {
        public int id = 0;
        public string Code = "";
        public GS1_Content gs1;

        public DMatrixClass() 
        { }           
    }
}
