// The PP-OCR pipeline is the RapidOcrNet package's. Its names are given to the whole assembly one
// by one, not by namespace: RapidOcrNet also declares TextLine, TextBlock and TextBox, which would
// clash with the program's own and with Avalonia's.
global using RapidOcr = RapidOcrNet.RapidOcr;
global using RapidOcrOptions = RapidOcrNet.RapidOcrOptions;
global using RapidOcrModelSet = RapidOcrNet.RapidOcrModelSet;
global using OcrResult = RapidOcrNet.OcrResult;
