namespace MobileStore.UI.Forms.Articles;

public class FormArticle : Form { }
