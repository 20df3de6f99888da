namespace AlveVex.Desktop;
