namespace Collate
{
    /// <summary>
    /// Public int fields, all starting at zero, with no range or overflow checks, so whoever
    /// updates them keeps the counts consistent.
    /// </summary>
    public class OrderStatisticClass
    {
        //товары
        public int items_full_count = 0; //всего
        public int items_full_printed = 0; //напечатано
        public int items_full_readed = 0; //прочитано
        /// <summary>
        /// Integer weight holds no fraction, and sums past 2,147,483,647 wrap negative in unchecked
        /// code.
        /// </summary>
        public int items_full_weight = 0; //общий вес
        public int items_full_reject = 0; //сколько отбракованных
        public int items_full_deleted = 0; //сколько удаленных

        public int items_gate_reject = 0; //не прошедшие фото ворота
        public int items_cameraread_reject = 0; //не распознанные фото
        

        //коробки
        public int box_num = 0; //номер
        public int box_count = 0; //всего
        public int box_ID = 0; //ID
        public int box_items_count = 0; //общее кол-во товаров в ней
        public int box_items_weight = 0; //общий вес товаров
        

        //паллеты
        public int pallett_num = 0; //номер
        public int pallett_count = 0; //всего
        public int pallett_ID = 0; //ID       
        public int pallett_boxes_count = 0; //общее кол-во ящиков в ней
        public int pallett_boxes_weight = 0; //общий вес
    }
}
