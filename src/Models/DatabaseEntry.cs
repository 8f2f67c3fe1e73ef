namespace iCleaner.Models;
