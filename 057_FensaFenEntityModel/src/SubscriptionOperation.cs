namespace FensaFen.EntityModel {

}
