namespace iCleaner.Services;
